using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Channels;
using Flower.Services;
using Flower.Services.Data;

namespace Flower.Client
{
    /// <summary>
    ///   Directory WCF proxy.
    /// </summary>
    public class DirectoryClient : IDirectory
    {
        /// <summary>
        /// Shared by every directory call; all calls wrap it the same way so that connectivity
        /// failures surface as DirectoryCommunicationException.
        /// </summary>
        private readonly WcfClient<IDirectory> _client;

        /// <summary>
        /// Initializes a new instance of the <see cref="DirectoryClient"/>
        /// class.
        /// </summary>
        public DirectoryClient()
        {
            // Uses the default endpoint configuration for IDirectory.
            _client = new WcfClient<IDirectory>();
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="DirectoryClient"/>
        /// class.
        /// </summary>
        /// <param name="endpointConfigurationName">
        /// Name of the endpoint configuration.
        /// </param>
        public DirectoryClient(string endpointConfigurationName)
        {
            _client = new WcfClient<IDirectory>(endpointConfigurationName);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="DirectoryClient"/>
        /// class.
        /// </summary>
        /// <param name="endpointConfigurationName">
        /// Name of the endpoint configuration.
        /// </param>
        /// <param name="remoteAddress">
        /// The remote address.
        /// </param>
        public DirectoryClient(string endpointConfigurationName,
                               string remoteAddress)
        {
            // The string address overrides the address of the named endpoint configuration.
            _client = new WcfClient<IDirectory>(endpointConfigurationName,
                                                remoteAddress);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="DirectoryClient"/>
        /// class.
        /// </summary>
        /// <param name="endpointConfigurationName">
        /// Name of the endpoint configuration.
        /// </param>
        /// <param name="remoteAddress">
        /// The remote address.
        /// </param>
        public DirectoryClient(string endpointConfigurationName,
                               EndpointAddress remoteAddress)
        {
            _client = new WcfClient<IDirectory>(endpointConfigurationName,
                                                remoteAddress);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="DirectoryClient"/>
        /// class.
        /// </summary>
        /// <param name="binding">
        /// The binding.
        /// </param>
        /// <param name="remoteAddress">
        /// The remote address.
        /// </param>
        public DirectoryClient(Binding binding,
                               EndpointAddress remoteAddress)
        {
            // Takes a binding and address directly, without reading endpoint configuration.
            _client = new WcfClient<IDirectory>(binding, remoteAddress);
        }

        /// <summary>
        /// Provides a path to the specified entry (UUID or Pid) by iteratively
        /// following parents forming the path from the root to itself. 
        /// Prefixing the <paramref name="id"/> with of namespace prefix could 
        /// speed up this operation, although not needed as Flower automatically 
        /// resolves the namespace for each entry.
        /// </summary>
        /// <param name="id">The uuid or pid of the entry.</param>
        /// <returns>The path.</returns>
        /// <remarks>
        /// For instance '/app/usr/demo/Collect'.
        /// </remarks>
        public string GetPathById(string id)
        {
            try
            {
                // Every directory method repeats this try and catch. A FaultException is itself a
                // CommunicationException, so it has to be tested and rethrown before wrapping, or
                // service faults would be reported as connectivity failures.
                return _client.Eval(dir => dir.GetPathById(id));
            }
            catch (CommunicationException ex)
            {
                // we want to send fault exceptions as they are
                if (ex is FaultException)
                    throw;
                // some applications using CommunicationException to look for
                // connectivity issues, so we'll trap the connectivity issues
                // and throw a specialized version of CommunicationException so
                // that the clients can either opt to trap this specialized 
                // version or continue to trap CommunicationException without 
                // breaking.
                throw new DirectoryCommunicationException(ex);
            } // try
        }

        /// <summary>
        /// Gets any entry based on an uuid or pid.
        /// </summary>
        /// <param name="what">
        /// The what, which is either an uuid or pid, prefixed with namespace, 
        /// followed by a colon.
        /// </param>
        /// <returns>
        /// The associated entry, otherwise null.
        /// </returns>
        public DirectoryEntry Get(string what)
        {
            try
            {
                // A null result means no entry was found; it is not an error and passes through
                // without wrapping.
                return _client.Eval(dir => dir.Get(what));
            }
            catch (CommunicationException ex)
            {
                // we want to send fault exceptions as they are
                if (ex is FaultException)
                    throw;
                // some applications using CommunicationException to look for
                // connectivity issues, so we'll trap the connectivity issues
                // and throw a specialized version of CommunicationException so
                // that the clients can either opt to trap this specialized 
                // version or continue to trap CommunicationException without 
                // breaking.
                throw new DirectoryCommunicationException(ex);
            } // try
        }

        /// <summary>
        /// Gets information about the specified unit of work or project.
        /// </summary>
        /// <param name="what">
        /// The what, which is either an uuid or pid, prefixed with namespace, 
        /// followed by a colon.
        /// </param>
        /// <returns>
        /// The information, otherwise if the directory entry is of another type
        /// then false.
        /// </returns>
        public DirectoryEntryInfo GetInfo(string what)
        {
            try
            {
                // The result may also be null when the entry is of a type that has no info.
                return _client.Eval(dir => dir.GetInfo(what));
            }
            catch (CommunicationException ex)
            {
                // we want to send fault exceptions as they are
                if (ex is FaultException)
                    throw;
                // some applications using CommunicationException to look for
                // connectivity issues, so we'll trap the connectivity issues
                // and throw a specialized version of CommunicationException so
                // that the clients can either opt to trap this specialized 
                // version or continue to trap CommunicationException without 
                // breaking.
                throw new DirectoryCommunicationException(ex);
            } // try
        }

        /// <summary>
        /// Gets any children of the specified parent.
        /// </summary>
        /// <param name="parent">
        /// An uuid or pid, prefixed with namespace, followed by a colon.
        /// </param>
        /// <param name="entryTypes">
        /// The entry types that children are allowed to have.
        /// </param>
        /// <param name="property">
        /// The sort property.
        /// </param>
        /// <param name="order">
        /// The sort order.
        /// </param>
        /// <param name="offset">
        /// The index in the listing where the algorithm should start picking
        /// out the children, measured from the start where it is 0.
        /// </param>
        /// <param name="limit">
        /// The number of children to pick out from the specified
        /// <paramref name="offset"/>.
        /// </param>
        /// <returns>
        /// A list of the children, otherwise null if parent was not found.
        /// </returns>
        public IList<DirectoryEntry> GetChildren(string parent,
            DirectoryEntryTypes entryTypes,
            SortProperty property, SortOrder order,
            long offset, long limit)
        {
            try
            {
                // Offset and limit are forwarded untouched; with offset 20 and limit 10 the
                // service returns children 21 to 30 of the sorted listing.
                return _client.Eval(dir => dir.GetChildren(parent, entryTypes,
                                                         property, order,
                                                         offset, limit));
            }
            catch (CommunicationException ex)
            {
                // we want to send fault exceptions as they are
                if (ex is FaultException)
                    throw;
                // some applications using CommunicationException to look for
                // connectivity issues, so we'll trap the connectivity issues
                // and throw a specialized version of CommunicationException so
                // that the clients can either opt to trap this specialized 
                // version or continue to trap CommunicationException without 
                // breaking.
                throw new DirectoryCommunicationException(ex);
            } // try
        }

        /// <summary>
        /// Gets any descendendats of the specified parent.
        /// </summary>
        /// <param name="parent">
        /// An uuid or pid, prefixed with namespace, followed by a colon.
        /// </param>
        /// <param name="entryTypes">
        /// The entry types that children are allowed to have.
        /// </param>
        /// <param name="property">
        /// The sort property.
        /// </param>
        /// <param name="order">
        /// The sort order.
        /// </param>
        /// <param name="offset">
        /// The index in the listing where the algorithm should start picking
        /// out the children, measured from the start where it is 0.
        /// </param>
        /// <param name="limit">
        /// The number of children to pick out from the specified
        /// <paramref name="offset"/>.
        /// </param>
        /// <returns>
        /// A list of the children, otherwise null if parent was not found.
        /// </returns>
        public IList<DirectoryEntryInfo> GetChildrenInfo(string parent,
            DirectoryEntryTypes entryTypes,
            SortProperty property, SortOrder order,
            long offset, long limit)
        {
            try
            {
                // Same paging rule as GetChildren, but it returns info objects; a null list means
                // the parent was not found.
                return _client.Eval(dir => dir.GetChildrenInfo(
                    parent, entryTypes, property, order, offset, limit));
            }
            catch (CommunicationException ex)
            {
                // we want to send fault exceptions as they are
                if (ex is FaultException)
                    throw;
                // some applications using CommunicationException to look for
                // connectivity issues, so we'll trap the connectivity issues
                // and throw a specialized version of CommunicationException so
                // that the clients can either opt to trap this specialized 
                // version or continue to trap CommunicationException without 
                // breaking.
                throw new DirectoryCommunicationException(ex);
            } // try
        }

        /// <summary>
        /// Counts the children.
        /// </summary>
        /// <param name="parent">
        /// An uuid or pid, prefixed with namespace, followed by a colon.
        /// </param>
        /// <param name="entryTypes">
        /// The entry types that children are allowed to have.
        /// </param>
        /// <returns>
        /// The number of entries.
        /// </returns>
        public long CountChildren(string parent,
            DirectoryEntryTypes entryTypes)
        {
            try
            {
                // No paging applies here, so this count is the total that offset and limit page
                // through.
                return _client.Eval(
                    dir => dir.CountChildren(parent, entryTypes));
            }
            catch (CommunicationException ex)
            {
                // we want to send fault exceptions as they are
                if (ex is FaultException)
                    throw;
                // some applications using CommunicationException to look for
                // connectivity issues, so we'll trap the connectivity issues
                // and throw a specialized version of CommunicationException so
                // that the clients can either opt to trap this specialized 
                // version or continue to trap CommunicationException without 
                // breaking.
                throw new DirectoryCommunicationException(ex);
            } // try
        }

        /// <summary>
        /// Gets the ancestor at the specified level.
        /// </summary>
        /// <param name="child">The pid or uuid of the entry.</param>
        /// <param name="n">The level. If <paramref name="child"/> is at level 2
        /// then the level of its parent is 1. Thus for n = 1 in this example the
        /// parent is returned.</param>
        /// <param name="ancestorEntryTypes">
        /// The entry types that the ancestor can be of.
        /// </param>
        /// <returns>The descendant else null if not a descendant of the given
        /// ancestor.</returns>
        public DirectoryEntry GetAncestor(string child, int n,
            DirectoryEntryTypes ancestorEntryTypes)
        {
            try
            {
                // The level n counts from the root; for a child at level 2, n = 1 selects its
                // parent.
                return _client.Eval(dir => dir.GetAncestor(
                    child, n, ancestorEntryTypes));
            }
            catch (CommunicationException ex)
            {
                // we want to send fault exceptions as they are
                if (ex is FaultException)
                    throw;
                // some applications using CommunicationException to look for
                // connectivity issues, so we'll trap the connectivity issues
                // and throw a specialized version of CommunicationException so
                // that the clients can either opt to trap this specialized 
                // version or continue to trap CommunicationException without 
                // breaking.
                throw new DirectoryCommunicationException(ex);
            } // try
        }

        /// <summary>
        /// Gets the information about the ancestor at the specified level.
        /// </summary>
        /// <param name="child">The pid or uuid of the entry.</param>
        /// <param name="n">The level. If <paramref name="child"/> is at level 2
        /// then the level of its parent is 1. Thus for n = 1 in this example the
        /// parent is returned.</param>
        /// <param name="ancestorEntryTypes">
        /// The entry types that the ancestor can be of.
        /// </param>
        /// <returns>
        /// The descendant else null if not a descendant of the given
        /// ancestor.
        /// </returns>
        public DirectoryEntryInfo GetAncestorInfo(string child, int n,
            DirectoryEntryTypes ancestorEntryTypes)
        {
            try
            {
                // Same level rule as GetAncestor, returning info rather than the entry.
                return _client.Eval(dir => dir.GetAncestorInfo(
                    child, n, ancestorEntryTypes));
            }
            catch (CommunicationException ex)
            {
                // we want to send fault exceptions as they are
                if (ex is FaultException)
                    throw;
                // some applications using CommunicationException to look for
                // connectivity issues, so we'll trap the connectivity issues
                // and throw a specialized version of CommunicationException so
                // that the clients can either opt to trap this specialized 
                // version or continue to trap CommunicationException without 
                // breaking.
                throw new DirectoryCommunicationException(ex);
            } // try
        }

        /// <summary>
        /// Adds or updates the specified entry to this directory under the
        /// specified parent.  Also, the namespace is resolved based on the
        /// parent id and applied to set the pid the entry.
        /// </summary>
        /// <param name="parent">
        /// An uuid or pid, prefixed with namespace, followed by a colon.
        /// </param>
        /// <param name="entry">The entry.</param>
        /// <returns>
        /// The uuid of the saved entry, else null if the parent was not found.
        /// </returns>
        /// <remarks>
        /// The Namespace attribute of the entry is always set to the namespace 
        /// of its parent.
        /// </remarks>
        public string Save(string parent, DirectoryEntry entry)
        {
            try
            {
                // A null uuid means the parent was not found; only failures in transport are
                // turned into DirectoryCommunicationException.
                return _client.Eval(dir => dir.Save(parent, entry));
            }
            catch (CommunicationException ex)
            {
                // we want to send fault exceptions as they are
                if (ex is FaultException)
                    throw;
                // some applications using CommunicationException to look for
                // connectivity issues, so we'll trap the connectivity issues
                // and throw a specialized version of CommunicationException so
                // that the clients can either opt to trap this specialized 
                // version or continue to trap CommunicationException without 
                // breaking.
                throw new DirectoryCommunicationException(ex);
            } // try
        }

        /// <summary>
        /// Moves  the specified entry to the specified parent.
        /// </summary>
        /// <param name="what">
        /// An uuid or pid, prefixed with namespace, followed by a colon.
        /// </param>
        /// <param name="where">
        /// An uuid or pid, prefixed with namespace, followed by a colon.
        /// </param>
        /// <remarks>
        /// The Namespace attribute of the entry is always set to the namespace 
        /// of its parent.
        /// </remarks>
        public void Move(string what, string where)
        {
            try
            {
                // A Move that does not complete raises its error here through the same wrapping,
                // because Exec returns no result.
                _client.Exec(dir => dir.Move(what, where));
            }
            catch (CommunicationException ex)
            {
                // we want to send fault exceptions as they are
                if (ex is FaultException)
                    throw;
                // some applications using CommunicationException to look for
                // connectivity issues, so we'll trap the connectivity issues
                // and throw a specialized version of CommunicationException so
                // that the clients can either opt to trap this specialized 
                // version or continue to trap CommunicationException without 
                // breaking.
                throw new DirectoryCommunicationException(ex);
            } // try
        }

        /// <summary>
        /// Removes the specified entry and its descendants. Workflows will be 
        /// unloaded for any associated descendant which is a project
        /// </summary>
        /// <param name="what">
        /// An uuid or pid, prefixed with namespace, followed by a colon.
        /// </param>
        /// <remarks>
        /// When working with the directory there are some constraints that 
        /// should be heeded.
        /// <list type="bullet">
        /// <item>
        /// <term>Roots</term>
        /// <description>
        /// The root entries ('app' and 'tmp') are not allowed to be removed.
        /// </description>
        /// </item>
        /// <item>
        /// <term>Uuid</term>
        /// <description>
        /// The UUID that identifies an entry is not allowed to change once it 
        /// has been set. This is to maintain the identity of the entry across 
        /// the system.
        /// </description>
        /// </item>
        /// </list>
        /// </remarks>
        public void Remove(string what)
        {
            try
            {
                // A server-side refusal, such as removing a root, arrives as a FaultException and
                // is rethrown unchanged.
                _client.Exec(dir => dir.Remove(what));
            }
            catch (CommunicationException ex)
            {
                // we want to send fault exceptions as they are
                if (ex is FaultException)
                    throw;
                // some applications using CommunicationException to look for
                // connectivity issues, so we'll trap the connectivity issues
                // and throw a specialized version of CommunicationException so
                // that the clients can either opt to trap this specialized 
                // version or continue to trap CommunicationException without 
                // breaking.
                throw new DirectoryCommunicationException(ex);
            } // try
        }

        /// <summary>
        /// Tells whether the entry exists in the directory.
        /// </summary>
        /// <param name="what">
        /// An uuid or pid, prefixed with namespace, followed by a colon.
        /// </param>
        /// <param name="timestamp">Only filter for entries created before the
        /// given timestamp.</param>
        /// <returns>True if the entry exists, otherwise false.</returns>
        public bool Exists(string what, DateTime timestamp)
        {
            try
            {
                // The timestamp limits the check to entries created before it.
                return _client.Eval(dir => dir.Exists(what, timestamp));
            }
            catch (CommunicationException ex)
            {
                // we want to send fault exceptions as they are
                if (ex is FaultException)
                    throw;
                // some applications using CommunicationException to look for
                // connectivity issues, so we'll trap the connectivity issues
                // and throw a specialized version of CommunicationException so
                // that the clients can either opt to trap this specialized 
                // version or continue to trap CommunicationException without 
                // breaking.
                throw new DirectoryCommunicationException(ex);
            } // try
        }

        /// <summary>
        /// Compiles the given script into an assembly and executes the entry
        /// point of it.
        /// </summary>
        /// <param name="script">
        /// The code written in a language that is supported by the provider.
        /// </param>
        /// <param name="args">
        /// (Optional) The arguments that you want to pass to the entry point.
        /// </param>
        /// <returns>
        /// The script parameters after execution.
        /// </returns>
        /// <exception cref="NotSupportedException">
        /// When the specified provider does not support running the script.
        /// </exception>
        /// <exception cref="Exception">
        /// The thrown exception from the script or the generic exception by the
        /// provider.
        /// </exception>
        public ICollection<ScriptParameter> ExecuteScript(string script,
            ICollection<ScriptParameter> args)
        {
            try
            {
                // Errors thrown by the script or its provider come back as faults and are not
                // wrapped; only channel failures become DirectoryCommunicationException.
                return _client.Eval(dir => dir.ExecuteScript(script, args));
            }
            catch (CommunicationException ex)
            {
                // we want to send fault exceptions as they are
                if (ex is FaultException)
                    throw;
                // some applications using CommunicationException to look for
                // connectivity issues, so we'll trap the connectivity issues
                // and throw a specialized version of CommunicationException so
                // that the clients can either opt to trap this specialized 
                // version or continue to trap CommunicationException without 
                // breaking.
                throw new DirectoryCommunicationException(ex);
            } // try
        }
    }
}
