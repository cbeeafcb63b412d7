/*
 * Keeps an in-memory tree of roles read from the directory under "/Roles" and answers which roles
 * a user belongs to. Setting Directory loads the tree at once and starts a timer that reloads it;
 * RefreshRoles queues an extra reload. A reload swaps the tree under a write lock while lookups
 * read it under a read lock. Communication errors keep the last good tree, and other load errors
 * make lookups throw until a load succeeds. A thread-local AuthorizationOverride bypasses lookup
 * and is also how loading itself gets Administrator rights.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Security.Principal;
using System.ServiceModel;
using System.Threading;
using System.Threading.Tasks;
using System.Transactions;
using Flower.Logging;
using Flower.Services;
using Flower.Services.Clients;
using Flower.Services.Data;

namespace Flower.Security
{
    /// <summary>
    /// Provides authorization services that relies on role definitions kept in a directory.
    /// </summary>
    public class AuthorizationProvider : IAuthorizationProvider, IDisposable
    {
        /// <summary>
        /// One node of the role tree; FullName is the path below "/Roles/", so the role at
        /// "/Roles/Admins/Ops" gets "Admins/Ops".
        /// </summary>
        private struct RoleContainer
        {
            public Role Role;
            public string FullName;
            public RoleContainer[] NestedRoles;
        }

        private static readonly Log Log = LogManager.CreateLog(typeof (AuthorizationProvider).Name);
        /// <summary>
        /// Seven characters; the root path "/Roles" is only six long, so the root gets an empty
        /// FullName.
        /// </summary>
        private static readonly int RolesPathPrefixLength = "/Roles/".Length;

        private readonly ReaderWriterLockSlim _lock = new ReaderWriterLockSlim();

        private bool _isDisposed;
        private Timer _rolesRefreshTimer;
        private readonly TimeSpan _rolesRefreshInterval;
        private RoleContainer _roles;
        /// <summary>
        /// Set until roles are first loaded, so lookups fail rather than read an empty tree.
        /// </summary>
        private bool _rolesLoadingFailure = true;
        private IDirectory _directory;

        public IDirectory Directory
        {
            set
            {
                // Can be set only once, because each set would start another timer.
                if (_directory != null) throw new InvalidOperationException("Directory is already set for this instance.");
                if (value == null) throw new ArgumentNullException();
                _directory = value;

                // The first load runs synchronously on the setter's thread. The timer's due time
                // equals its period, so it fires only after one full interval.
                OnRolesRefresh(null);
                _rolesRefreshTimer = new Timer(OnRolesRefresh, null, _rolesRefreshInterval, _rolesRefreshInterval);
            }

        }

        /// <summary>
        /// Initializes the instance.
        /// </summary>
        /// <param name="rolesRefreshInterval">
        /// How often the system will check if roles were changed.
        /// </param>
        public AuthorizationProvider(TimeSpan rolesRefreshInterval)
        {
            _rolesRefreshInterval = rolesRefreshInterval;
        }

        /// <summary>
        /// Refreshes the roles.
        /// </summary>
        private void OnRolesRefresh(object arg)
        {
            Log.Trace(() => "Refreshing roles.");
            try
            {
                // Stays a default container when loading fails; it is only stored if there was no
                // failure.
                var roles = new RoleContainer();
                var failure = false;
                try
                {
                    roles = LoadRoles(new Role(), "/Roles");
                }
                catch (AggregateException ex)
                {
                    // Only the first inner exception is inspected. A client error not caused by a
                    // service fault means the directory was unreachable.
                    var clientException = ex.InnerExceptions.First() as WcfClientException;
                    if (clientException != null && !(clientException.InnerException is FaultException))
                    {
                        Log.Warning("Failed to update roles due to a directory communication error.");
                        // Returning here skips the write lock, so the old tree and the old failure
                        // flag both stay in place.
                        return;
                    }
                    Log.Error("Failed to load roles.", ex);
                    failure = true;
                }
                catch (Exception ex)
                {
                    if (ex is AggregateException) ex = ((AggregateException) ex).InnerExceptions.First();
                    if (ex is WcfClientException && !(ex.InnerException is FaultException))
                    {
                        Log.Warning("Failed to update roles due to a directory communication error.");
                        return;
                    }
                    Log.Error("Failed to load roles.", ex);
                    failure = true;
                }

                // On success the tree is replaced and the failure flag cleared. On failure the old
                // tree is kept but the flag blocks lookups.
                _lock.EnterWriteLock();
                try
                {
                    _rolesLoadingFailure = failure;
                    if (!failure)
                    {
                        _roles = roles;
                    }
                }
                finally
                {
                    _lock.ExitWriteLock();
                }
            }
            catch (Exception ex)
            {
                Log.Error("Unexpected error on roles refresh.", ex);
            }
        }

        public void RefreshRoles()
        {
            // Returns at once. The refresh may overlap a timer refresh, and whichever finishes
            // last writes the tree.
            Task.Factory.StartNew(() => OnRolesRefresh(null));
        }

        /// <summary>
        /// Depth-first search that adds the full name of each role listing the user and does not
        /// descend below a match. A user listed in both "Admins" and "Admins/Ops" yields only
        /// "Admins".
        /// </summary>
        private static List<string> GetUserRoles(string userName, RoleContainer container, List<string> roles)
        {
            if (container.Role.Users.Any(u => u.Equals(userName, StringComparison.OrdinalIgnoreCase)))
            {
                roles.Add(container.FullName);
                return roles;
            }
            else
            {
                foreach (var nestedRole in container.NestedRoles)
                {
                    GetUserRoles(userName, nestedRole, roles);
                }
            }
            Log.Trace(() => String.Format("The following roles found for the identity {0}: {1}.", userName, String.Join(", ", roles)));
            return roles;
        }

        /// <summary>
        /// Returns roles that are assigned to the user.
        /// </summary>
        public string[] GetUserRoles(IIdentity identity)
        {
            // An override on this thread wins even for unauthenticated identities, and its array
            // is returned as is.
            var overridden = AuthorizationOverride.Roles;
            if (overridden != null) return overridden;
            if (!identity.IsAuthenticated)
            {
                Log.Trace(() => String.Format("Identity {0} is not authenticated. Returning no roles.", identity.Name));
                return new string[0];
            }
            if (_rolesLoadingFailure)
            {
                // Raised as a directory fault so WCF callers receive a typed fault rather than an
                // empty role list.
                throw new FaultException<DirectoryFault>(new DirectoryFault {Code = DirectoryFaultCode.ServerError},
                    "Authorization failed.");
            }
            _lock.EnterReadLock();
            try
            {
                return GetUserRoles(identity.Name, _roles, new List<string>()).ToArray();
            }
            finally
            {
                _lock.ExitReadLock();
            }
        }

        /// <summary>
        /// The root call creates the exception bag and nested calls share it. Children load in
        /// parallel, and a failed child leaves a default entry. Only the root throws, after every
        /// branch has finished, wrapping all collected exceptions.
        /// </summary>
        private RoleContainer LoadRoles(Role role, string basePath, IProducerConsumerCollection<Exception> exceptions = null)
        {
            var isRoot = exceptions == null;
            if (isRoot) exceptions = new ConcurrentBag<Exception>();
            IList<DirectoryEntry> roles;
            // Gives this thread Administrator roles for the directory read. Each parallel child
            // sets its own override because the roles are thread-local.
            using (new AuthorizationOverride("Administrator"))
            {
                // Reads all child roles sorted by name within a 30-second read-committed
                // transaction.
                roles =
                    TransactionHelper.Scope(IsolationLevel.ReadCommitted, TimeSpan.FromSeconds(30),
                        () =>
                            _directory.GetChildren(basePath, DirectoryEntryTypes.Role, SortProperty.Name, SortOrder.Asc, 0L,
                                long.MaxValue));
            }
            var nestedRoles = new RoleContainer[roles.Count];
            if (nestedRoles.Length > 0)
            {
                Parallel.For(0, nestedRoles.Length,
                    i =>
                    {
                        try
                        {
                            // The cast relies on the type filter above. A child path such as
                            // "/Roles" + "/" + "Admins" becomes "/Roles/Admins".
                            nestedRoles[i] = LoadRoles((Role) roles[i], basePath + "/" + roles[i].Name, exceptions);
                        }
                        catch (Exception ex)
                        {
                            exceptions.TryAdd(ex);
                        }
                    });
            }
            if (isRoot && exceptions.Count > 0) throw new AggregateException(exceptions);
            return new RoleContainer
            {
                FullName = basePath.Length > RolesPathPrefixLength ? basePath.Substring(RolesPathPrefixLength) : String.Empty,
                Role = role,
                NestedRoles = nestedRoles
            };
        }

        /// <summary>
        /// Repeated calls only stop the timer once. A refresh already running may still complete.
        /// </summary>
        public void Dispose()
        {
            if (!_isDisposed)
            {
                if (_rolesRefreshTimer != null)
                {
                    _rolesRefreshTimer.Dispose();
                }
                _isDisposed = true;
            }
            GC.SuppressFinalize(this);
        }
    }
}
