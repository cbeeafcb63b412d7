/*
 * Builds an access control list one call at a time, keeping one entry per role. Each call ORs
 * another permission into that entry and returns the builder, so calls can be chained.
 */
using System.Collections.Generic;
using Flower.Services.Data;
using Flower.Workflow;
using Permission = Flower.Services.Data.Permission;

namespace Flower.Client
{
    internal class SetPermissionBuilder : ISetPermissionBuilder
    {
        private readonly List<AccessControlEntry> _acl = new List<AccessControlEntry>();

        public ICollection<AccessControlEntry> Acl
        {
            get { return _acl; }
        }

        private void Grant(string role, Permission permission)
        {
            // A role that already has an entry gets the new permission merged into it. For
            // example, AllowGetTo then AllowPutTo on one role leaves one entry holding Read |
            // Write.
            foreach (var entry in _acl)
            {
                if (entry.Role == role)
                {
                    entry.Permission |= permission;
                    return;
                }
            }
            _acl.Add(new AccessControlEntry {Role = role, Permission = permission});
        }

        public ISetPermissionBuilder AllowGetTo(string role)
        {
            Grant(role, Permission.Read);
            // Returning the builder itself is what lets these calls be chained.
            return this;
        }

        public ISetPermissionBuilder AllowPutTo(string role)
        {
            Grant(role, Permission.Write);
            return this;
        }
    }
}
