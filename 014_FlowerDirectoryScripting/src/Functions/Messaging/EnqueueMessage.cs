/*
 * Adds one message to a queue. The queue is either the entry at the subset path, when it is a Set,
 * or the nearest Set ancestor. The add respects the Set's capacity, gives the message an ACL
 * derived from the Set's ACL when it has none, and wakes one get-waiter. A full queue registers
 * the caller as a put-waiter instead.
 */
using System;
using System.Collections.Generic;
using System.Transactions;
using Jurassic;
using Jurassic.Library;
using Flower.Directory.Scripting.Functions.Waiting;
using Flower.Directory.Util;
using Flower.Services;
using Flower.Services.Data;

namespace Flower.Directory.Scripting.Functions.Messaging {
  internal class EnqueueMessage: ClrFunction {
    /// <summary>
    /// Callers test the result by reference with ==. Only these two instances count as true or
    /// false, and a new dictionary with equal content would not match.
    /// </summary>
    public static readonly Dictionary<string, Object> TrueResult  = new Dictionary<string, Object> { { "result", true  } };
    public static readonly Dictionary<string, Object> FalseResult = new Dictionary<string, Object> { { "result", false } };

    public EnqueueMessage(ScriptEngine engine): base(engine.Function.InstancePrototype, "__enqueueMessage", engine.Function.InstancePrototype) {}

    [JSCallFunction]
    public bool Exec(string subset, DirectoryEntries.MessageObject message, string pid) {
      try {
        var dir = Engine.GetDirectory();
        // Script true only when the static call returned the TrueResult instance.
        return Exec(dir, subset, (Services.Data.Message) message.Entry, pid) == TrueResult;
      }
      catch (JavaScriptException) {
        throw;
      }
      catch (Exception e) {
        throw new JavaScriptException(ErrorType.Error, e.Message, e);
      }
    }

    [ClrScript]
    public static Dictionary<string, Object> Exec(IDirectory dir, string subset, Services.Data.Message message, string pid) {
      Flower.Directory.Util.DemandLock.Acquire(subset);
      var entry = dir.Get(subset);
      var queue = entry;
      // If the subset entry exists but is not a Set, the message is still saved under that entry,
      // while capacity and ACL come from the Set ancestor.
      if (queue == null || !(queue is Set)) {
        queue = dir.GetAncestor(subset, 0, DirectoryEntryTypes.Set);
        if (queue == null) {
          return FalseResult;
        }
      }
      // Saves under the existing entry's Id, or under the raw subset path when no entry exists
      // there.
      var path = entry != null ? entry.Id : subset;
      var cap = ((Set) queue).Capacity;
      // A capacity of 0 means no limit. Only messages directly under the path are counted.
      // Example: capacity 3 with 3 messages gives 3 <= 3, so the queue is full.
      if (cap != 0 && cap <= dir.CountChildren(path, DirectoryEntryTypes.Message)) {
        Wait.Exec(dir, subset, pid, WaitingFolders.PutWaiters);
        return FalseResult;
      }
      // A message that already has ACL entries keeps them unchanged.
      if (message.AccessControlList.Count == 0) {
        message.AccessControlList = SetAclToMessageAcl(queue.AccessControlList);
      }
      dir.Save(path, message);
      ReleaseWaiters.Exec(dir, subset, WaitingFolders.GetWaiters, 1);
      return TrueResult;
    }

    /// <summary>
    /// Keeps Read and Write, drops CreateChildren and drops roles left with no rights; for
    /// example, CreateChildren alone is dropped. A null ACL gives null.
    /// </summary>
    private static ICollection<AccessControlEntry> SetAclToMessageAcl(ICollection<AccessControlEntry> setAcl) {
      if (setAcl != null) {
        var messageAcl = new List<AccessControlEntry>();
        foreach (var acl in setAcl) {
          var newAcl = new AccessControlEntry {
            Role       = acl.Role,
            Permission = (acl.Permission & Permission.Read)
          };
          if (acl.Permission.HasFlag(Permission.Write)) {
            newAcl.Permission |= Permission.Write;
          }
          if (newAcl.Permission != 0) {
            messageAcl.Add(newAcl);
          }
        }
        return messageAcl;
      }
      return null;
    }
  }
}
