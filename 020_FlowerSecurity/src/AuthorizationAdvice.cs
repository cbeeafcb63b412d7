/*
 * Spring before-advice that lets an intercepted method run only when the caller passes a user-name
 * or role check. The caller is the Windows identity of the current WCF security context, or the
 * anonymous identity when there is none. A failed check logs the method and user, then throws
 * SecurityException before the target runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Security;
using System.Security.Principal;
using System.ServiceModel;
using Flower.Logging;
using Spring.Aop;

namespace Flower.Security
{
    /// <summary>
    /// Doesn't allow execution of a method if user is neither an allowed user nor a member of the allowed roles.
    /// </summary>
    public class AuthorizationAdvice : IMethodBeforeAdvice
    {
        private static readonly Log Log = LogManager.CreateLog("Authorization");
        private readonly string[] _allowedRoles;
        private readonly string[] _allowedUsers;
        public AuthorizationAdvice(IEnumerable<string> allowedUsers, IEnumerable<string> allowedRoles)
        {
            // A null list means no restriction of that kind, while an empty list matches nobody,
            // so the two must stay distinct.
            _allowedUsers = allowedUsers == null ? null : allowedUsers.ToArray();
            _allowedRoles = allowedRoles == null ? null : allowedRoles.ToArray();
        }

        private static WindowsIdentity GetCurrentUser()
        {
            if (ServiceSecurityContext.Current == null)
            {
                return WindowsIdentity.GetAnonymous();
            }
            return ServiceSecurityContext.Current.WindowsIdentity;
        }

        /// <summary>
        /// Checks if user is allowed to execute this method.
        /// </summary>
        public void Before(MethodInfo method, object[] args, object target)
        {
            // Access starts granted only when both lists are null. If one is null, only the other
            // list decides. If both are empty, access is denied.
            var allow = _allowedUsers == null && _allowedRoles == null;
            var user = GetCurrentUser();
            if (_allowedUsers != null)
            {
                // A user-name match ignores case, so "DOMAIN\\bob" matches "domain\\Bob".
                allow |= _allowedUsers.Any(u => user.Name.Equals(u, StringComparison.OrdinalIgnoreCase));
            }
            if (_allowedRoles != null)
            {
                var principal = new WindowsPrincipal(user);
                // Roles are checked through WindowsPrincipal.IsInRole, meaning Windows group
                // membership of the caller's token.
                allow |= _allowedRoles.Any(principal.IsInRole);
            }
            if (!allow)
            {
                Log.Error(String.Format("Access denied to {0} for user {1}.", method.Name, user.Name));
                // Throwing here is what stops the call, since before-advice has no other way to
                // block the target.
                throw new SecurityException("Access denied");
            }
        }
    }
}
