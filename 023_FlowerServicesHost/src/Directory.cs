/*
 * Exposes the directory operations as a WCF service by forwarding every call unchanged to an inner
 * IDirectory given to the constructor. The class adds no logic of its own; it contributes the WCF
 * behaviour: one shared instance serves all calls concurrently, and every operation runs inside a
 * transaction scope that completes automatically on normal return. Arguments, results and
 * exceptions pass straight through, so paging, sorting and checking of input are whatever the
 * inner implementation does.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.ServiceModel.Channels;
using System.ServiceModel.Dispatcher;
using System.Collections;
using System.Transactions;
using System.ServiceProcess;
using Flower.Services.Data;
using Flower.Security;
using System.Configuration.Install;
using Spring.Context.Support;
using Spring.Context;
using System.IO;

namespace Flower.Services.Host
{
  /// <summary>
  /// A single instance with ConcurrencyMode.Multiple means calls arrive on several threads at once,
  /// so the wrapped IDirectory must tolerate concurrent use; the instance is kept after each
  /// transaction completes, and transactions this service creates use ReadCommitted.
  /// </summary>
  [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, 
                   ConcurrencyMode = ConcurrencyMode.Multiple,
                   ReleaseServiceInstanceOnTransactionComplete = false,
                   TransactionIsolationLevel = IsolationLevel.ReadCommitted)]
  internal class Directory : IDirectory
  {
    private readonly IDirectory _directory;

    /// <summary>
    /// Holds the implementation every operation forwards to; being readonly, it is never replaced
    /// after construction.
    /// </summary>
    public Directory(IDirectory directory)
    {
      _directory = directory;
    }

    /// <summary>
    /// Each operation joins a flowed transaction if one arrives, otherwise runs in a new one, and
    /// votes to commit when it returns without an exception; an exception aborts the transaction.
    /// </summary>
    [OperationBehavior(TransactionScopeRequired = true, TransactionAutoComplete = true)]
    public string GetPathById(string id)
    {
      return _directory.GetPathById(id);
    }

    [OperationBehavior(TransactionScopeRequired = true, TransactionAutoComplete = true)]
    public DirectoryEntry Get(string what)
    {
      return _directory.Get(what);
    }

    [OperationBehavior(TransactionScopeRequired = true, TransactionAutoComplete = true)]
    public DirectoryEntryInfo GetInfo(string what)
    {
      return _directory.GetInfo(what);
    }

    /// <summary>
    /// Offset and limit are handed on untouched, so the inner directory decides how paging works
    /// and what zero or negative values mean.
    /// </summary>
    [OperationBehavior(TransactionScopeRequired = true, TransactionAutoComplete = true)]
    public IList<DirectoryEntry> GetChildren(string parent, DirectoryEntryTypes entryTypes, SortProperty property, SortOrder order, long offset, long limit)
    {
      return _directory.GetChildren(parent, entryTypes, property, order, offset, limit);
    }

    [OperationBehavior(TransactionScopeRequired = true, TransactionAutoComplete = true)]
    public IList<DirectoryEntryInfo> GetChildrenInfo(string parent, DirectoryEntryTypes entryTypes, SortProperty property, SortOrder order, long offset, long limit)
    {
      return _directory.GetChildrenInfo(parent, entryTypes, property, order, offset, limit);
    }

    [OperationBehavior(TransactionScopeRequired = true, TransactionAutoComplete = true)]
    public long CountChildren(string parent, DirectoryEntryTypes entryTypes)
    {
      return _directory.CountChildren(parent, entryTypes);
    }

    [OperationBehavior(TransactionScopeRequired = true, TransactionAutoComplete = true)]
    public DirectoryEntry GetAncestor(string child, int n, DirectoryEntryTypes ancestorEntryTypes)
    {
      return _directory.GetAncestor(child, n, ancestorEntryTypes);
    }

    [OperationBehavior(TransactionScopeRequired = true, TransactionAutoComplete = true)]
    public DirectoryEntryInfo GetAncestorInfo(string child, int n, DirectoryEntryTypes ancestorEntryTypes)
    {
      return _directory.GetAncestorInfo(child, n, ancestorEntryTypes);
    }

    [OperationBehavior(TransactionScopeRequired = true, TransactionAutoComplete = true)]
    public string Save(string parent, DirectoryEntry entry)
    {
      return _directory.Save(parent, entry);
    }

    [OperationBehavior(TransactionScopeRequired = true, TransactionAutoComplete = true)]
    public void Move(string what, string where)
    {
      _directory.Move(what, where);
    }

    [OperationBehavior(TransactionScopeRequired = true, TransactionAutoComplete = true)]
    public void Remove(string what)
    {
      _directory.Remove(what);
    }

    [OperationBehavior(TransactionScopeRequired = true, TransactionAutoComplete = true)]
    public bool Exists(string what, DateTime timestamp)
    {
      return _directory.Exists(what, timestamp);
    }
    
		/// <summary>
		/// Script and parameters are forwarded as is, under the same transactional behaviour as the
		/// other operations.
		/// </summary>
		[OperationBehavior(TransactionScopeRequired = true, TransactionAutoComplete = true)]
    public ICollection<ScriptParameter> ExecuteScript(string script, ICollection<ScriptParameter> args)
    {
    	return _directory.ExecuteScript(script, args);
    }
  }
}
