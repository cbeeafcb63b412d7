namespace Flower.SqlServer.Directory
{
    using System.Collections.Generic;

    using Flower.Services.Data;

    /// <summary>
    /// Defines a set of extension methods for <see cref="SqlCommandBuilder"/>.
    /// </summary>
    internal static class SqlCommandBuilderExtensions
    {
        /// <summary>
        /// Add a parameter that contains a collection of access control entries to
        /// a command builder.
        /// </summary>
        /// <param name="builder">
        /// The command bulder instance on which to act.
        /// </param>
        /// <param name="name">
        /// The name of the parameter.
        /// </param>
        /// <param name="value">
        /// The collection of access control entries to add as a parameter.
        /// </param>
        /// <returns>
        /// The command builder.
        /// </returns>
        public static SqlCommandBuilder AddAclListParameter(
            this SqlCommandBuilder builder,
            string name,
            IEnumerable<AccessControlEntry> value)
        {
            // The parameter is sent as the table type dbo.TAccessControlList, so its column names,
            // types and order must match that type in the database.
            return builder.AddParameter(
                name,
                bld =>
                {
                    // Each entry becomes one row; the permission is sent as its int value, so the
                    // numeric values of the permission enum must agree with those stored in the
                    // database.
                    bld
                        .Column<string>("Role")
                        .Column<int>("Permission")
                        .Rows(value, acl => acl.Role, acl => (int)acl.Permission);
                },
                "dbo.TAccessControlList");
        }
    }
}
