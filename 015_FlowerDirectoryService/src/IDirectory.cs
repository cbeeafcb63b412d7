/*
 * Declares the WCF contract of a directory service that reads, lists, counts, saves, moves,
 * removes and checks entries, and runs scripts. Entries are named by a string (`what`, `parent`,
 * `child`), and `GetPathById` turns an id into a path. Each operation allows a caller's
 * transaction to flow in, so several calls can commit or roll back together. Each operation
 * reports expected failures as a `DirectoryFault` whose `Code` says which case happened.
 */
using Flower.Directory.Data;
using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.Transactions;

namespace Flower.Directory.Service
{
    /// <summary>
    /// The namespace comes from `XmlNamespace.Value`, the same one the fault and enum use, so their
    /// messages and data share one schema.
    /// </summary>
    [ServiceContract(Namespace = XmlNamespace.Value)]
    public interface IDirectory
    {
        /// <summary>
        /// Declaring the fault lets the service throw `FaultException&lt;DirectoryFault&gt;` and
        /// the client catch it typed. Without the declaration the code is not part of the contract,
        /// and clients would see an untyped fault.
        /// </summary>
        [FaultContract(typeof(DirectoryFault))]
        [OperationContract]
        [TransactionFlow(TransactionFlowOption.Allowed)]
        string GetPathById(string id);

        [FaultContract(typeof(DirectoryFault))]
        [TransactionFlow(TransactionFlowOption.Allowed)]
        [OperationContract]
        DirectoryEntry Get(string what);

        [FaultContract(typeof(DirectoryFault))]
        [TransactionFlow(TransactionFlowOption.Allowed)]
        [OperationContract]
        DirectoryEntryInfo GetInfo(string what);

        /// <summary>
        /// The `Get*` operations come in pairs, one returning `DirectoryEntry` and one returning
        /// `DirectoryEntryInfo`. `offset` and `limit` page through the children after filtering by
        /// `entryTypes` and sorting.
        /// </summary>
        [FaultContract(typeof(DirectoryFault))]
        [TransactionFlow(TransactionFlowOption.Allowed)]
        [OperationContract]
        IList<DirectoryEntry> GetChildren(string parent, DirectoryEntryTypes entryTypes, SortProperty property, SortOrder order, long offset, long limit);

        [FaultContract(typeof(DirectoryFault))]
        [TransactionFlow(TransactionFlowOption.Allowed)]
        [OperationContract]
        IList<DirectoryEntryInfo> GetChildrenInfo(string parent, DirectoryEntryTypes entryTypes, SortProperty property, SortOrder order, long offset, long limit);

        /// <summary>
        /// `CountChildren` takes the same parent and type filter as `GetChildren`, so a caller can
        /// size pages without fetching them.
        /// </summary>
        [FaultContract(typeof(DirectoryFault))]
        [TransactionFlow(TransactionFlowOption.Allowed)]
        [OperationContract]
        long CountChildren(string parent, DirectoryEntryTypes entryTypes);

        [FaultContract(typeof(DirectoryFault))]
        [TransactionFlow(TransactionFlowOption.Allowed)]
        [OperationContract]
        DirectoryEntry GetAncestor(string child, int n, DirectoryEntryTypes ancestorEntryTypes);

        [FaultContract(typeof(DirectoryFault))]
        [TransactionFlow(TransactionFlowOption.Allowed)]
        [OperationContract]
        DirectoryEntryInfo GetAncestorInfo(string child, int n, DirectoryEntryTypes ancestorEntryTypes);

        [FaultContract(typeof(DirectoryFault))]
        [TransactionFlow(TransactionFlowOption.Allowed)]
        [OperationContract]
        string Save(string parent, DirectoryEntry entry);

        [FaultContract(typeof(DirectoryFault))]
        [TransactionFlow(TransactionFlowOption.Allowed)]
        [OperationContract]
        void Move(string what, string where);

        [FaultContract(typeof(DirectoryFault))]
        [TransactionFlow(TransactionFlowOption.Allowed)]
        [OperationContract]
        void Remove(string what);

        [FaultContract(typeof(DirectoryFault))]
        [TransactionFlow(TransactionFlowOption.Allowed)]
        [OperationContract]
        bool Exists(string what, DateTime timestamp);

        [FaultContract(typeof(DirectoryFault))]
        [TransactionFlow(TransactionFlowOption.Allowed)]
        [OperationContract]
        ICollection<ScriptParameter> ExecuteScript(string script, ICollection<ScriptParameter> args);
    }
}
