using System;

namespace Flower.Security
{
    public static class PermissionCheck
    {
        /// <summary>
        /// Checks if roles match.
        /// </summary>
        /// <param name="r1">Role 1.</param>
        /// <param name="r2">Role 2.</param>
        /// <returns>
        /// <para>True</para>, if one of these roles is equal to the other role or when
        /// one of these roles represents nested role of the other role.
        /// </returns>
        public static bool RolesMatch(string r1, string r2)
        {
            // The '/' keeps "Admin" from matching "Administrator" while "Admin/Ops" still matches
            // "Admin".
            return (r1 == r2) || r1.StartsWith(r2 + '/') || r2.StartsWith(r1 + '/');
        }
    }
}
