using System;
using Flower.Logging;

namespace Flower.Security
{
    /// <summary>
    /// Used to override authorization.
    /// </summary>
    public sealed class AuthorizationOverride : IDisposable
    {
        private static readonly Log Log = LogManager.CreateLog(typeof (AuthorizationOverride).Name);
        /// <summary>
        /// Each thread holds its own override, so one thread's override never changes what another
        /// thread sees.
        /// </summary>
        [ThreadStatic]
        private static string[] _roles;

        internal static string[] Roles { get { return _roles; } }

        /// <summary>
        /// Overrides roles for all subsequent expressions executed on the same thread.
        /// </summary>
        public AuthorizationOverride(params string[] roles)
        {
            // A new override replaces any earlier one on this thread instead of stacking, and
            // disposing clears it, so nested overrides do not restore the outer roles.
            _roles = roles;
            Log.Trace(() => String.Format("Authorization overriden with roles: {0}.", String.Join(", ", _roles)));
        }

        public void Dispose()
        {
            _roles = null;
        }
    }
}
