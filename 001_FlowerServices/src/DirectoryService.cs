/*
 * Defines the directory service as a WCF contract. Its operations read, list, count, save, move,
 * remove and check entries, and one runs a script with parameters; the file also holds the typed
 * fault those operations return. Every operation lets a caller's transaction flow in and declares
 * DirectoryFault as its fault, so a client can catch FaultException<DirectoryFault> and branch on
 * Code instead of parsing message text. The contract and both fault types share the Directory XML
 * namespace, which fixes their names on the wire.
 */
using Flower.Services.Data;
using System;
using System.Runtime.Serialization;
using System.Collections.Generic;
using System.ServiceModel;

namespace Flower.Services
{
    [ServiceContract(Namespace = XmlNamespace.Directory)]
    public interface IDirectory
    {
        /// <summary>
        /// Allowing transaction flow means the operation joins the client's transaction when the
        /// binding supports it and one is present, and otherwise runs without one.
        /// </summary>
        [OperationContract]
        [TransactionFlow(TransactionFlowOption.Allowed)]
        [FaultContract(typeof(DirectoryFault))]
        String GetPathById(String id);

        [OperationContract]
        [TransactionFlow(TransactionFlowOption.Allowed)]
        [FaultContract(typeof(DirectoryFault))]
        DirectoryEntry Get(String what);

        [OperationContract]
        [TransactionFlow(TransactionFlowOption.Allowed)]
        [FaultContract(typeof(DirectoryFault))]
        DirectoryEntryInfo GetInfo(String what);

        /// <summary>
        /// The entry type filter matches the one CountChildren takes, so a caller can count once
        /// and then fetch pages through offset and limit.
        /// </summary>
        [OperationContract]
        [TransactionFlow(TransactionFlowOption.Allowed)]
        [FaultContract(typeof(DirectoryFault))]
        IList<DirectoryEntry> GetChildren(String parent, DirectoryEntryTypes entryTypes, SortProperty property, SortOrder order, Int64 offset, Int64 limit);

        [OperationContract]
        [TransactionFlow(TransactionFlowOption.Allowed)]
        [FaultContract(typeof(DirectoryFault))]
        IList<DirectoryEntryInfo> GetChildrenInfo(String parent, DirectoryEntryTypes entryTypes, SortProperty property, SortOrder order, Int64 offset, Int64 limit);

        [OperationContract]
        [TransactionFlow(TransactionFlowOption.Allowed)]
        [FaultContract(typeof(DirectoryFault))]
        Int64 CountChildren(String parent, DirectoryEntryTypes entryTypes);

        [OperationContract]
        [TransactionFlow(TransactionFlowOption.Allowed)]
        [FaultContract(typeof(DirectoryFault))]
        DirectoryEntry GetAncestor(String child, Int32 n, DirectoryEntryTypes ancestorEntryTypes);

        [OperationContract]
        [TransactionFlow(TransactionFlowOption.Allowed)]
        [FaultContract(typeof(DirectoryFault))]
        DirectoryEntryInfo GetAncestorInfo(String child, Int32 n, DirectoryEntryTypes ancestorEntryTypes);

        [OperationContract]
        [TransactionFlow(TransactionFlowOption.Allowed)]
        [FaultContract(typeof(DirectoryFault))]
        String Save(String parent, DirectoryEntry entry);

        [OperationContract]
        [TransactionFlow(TransactionFlowOption.Allowed)]
        [FaultContract(typeof(DirectoryFault))]
        void Move(String what, String where);

        [OperationContract]
        [TransactionFlow(TransactionFlowOption.Allowed)]
        [FaultContract(typeof(DirectoryFault))]
        void Remove(String what);

        [OperationContract]
        [TransactionFlow(TransactionFlowOption.Allowed)]
        [FaultContract(typeof(DirectoryFault))]
        Boolean Exists(String what, DateTime timestamp);

        [OperationContract]
        [TransactionFlow(TransactionFlowOption.Allowed)]
        [FaultContract(typeof(DirectoryFault))]
        ICollection<ScriptParameter> ExecuteScript(String script, ICollection<ScriptParameter> args);
    }

    [DataContract(Namespace = XmlNamespace.Directory)]
    public class DirectoryFault
    {
        /// <summary>
        /// Code is the only data member, so a fault gives the client a category from
        /// DirectoryFaultCode and no further detail.
        /// </summary>
        [DataMember]
        public DirectoryFaultCode Code
        {
            get;
            set;
        }
    }

    /// <summary>
    /// Each value is marked EnumMember, so its name is what goes on the wire; renaming a value, or
    /// sending one that older clients lack, breaks their deserialization.
    /// </summary>
    [DataContract(Namespace = XmlNamespace.Directory)]
    public enum DirectoryFaultCode
    {
        [EnumMember]
        InvalidArgument,
        [EnumMember]
        AccessDenied,
        [EnumMember]
        InvalidIdFormat,
        [EnumMember]
        EntryNotFound,
        [EnumMember]
        NameCollision,
        [EnumMember]
        ScriptError,
        [EnumMember]
        ServerError
    }
}
