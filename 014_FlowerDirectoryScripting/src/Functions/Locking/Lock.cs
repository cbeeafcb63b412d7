/*
 * Reentrant, queue-based locks for processes. Each resource path holds Message children ordered by
 * creation time, and the first message names the current holder. That message's data is an int
 * count of how many times the holder has acquired the lock. Unlock.Exec undoes one acquisition.
 * The script wrapper converts the resource array to strings and copies the result lists into new
 * script arrays.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Transactions;
using Jurassic;
using Jurassic.Library;
using Flower.Directory.Scripting.Functions.Waiting;
using Flower.Directory.Scripting.Functions.Messaging;
using Flower.Directory.Util;
using Flower.Services;
using Flower.Services.Data;

namespace Flower.Directory.Scripting.Functions.Locking {
  internal class Lock: ClrFunction {
    public Lock(ScriptEngine engine): base(engine.Function.InstancePrototype, "__lock", engine.Function.InstancePrototype) {}

    [JSCallFunction]
    public ObjectInstance Exec(ArrayInstance resources, string owner, string pid) {
      try {
        var dir     = Engine.GetDirectory();
        var waiting = Engine.Array.Construct();
        var owners  = Engine.Array.Construct();
        var result  = Exec(dir, resources.ElementValues.Select(el => el.ToString()).ToArray(), owner, pid);
        foreach (var resource in (IList<String>) result["resources"]) {
          waiting.Push(resource);
        }
        foreach (var w in (IList<String>) result["owners"]) {
          owners.Push(w);
        }
        return Engine.Object.Construct().Set("resources", waiting).Set("owners", owners);
      }
      catch (JavaScriptException) {
        throw;
      }
      catch (Exception e) {
        throw new JavaScriptException(ErrorType.Error, e.Message, e);
      }
    }

    [ClrScript]
    public static Dictionary<string, Object> Exec(IDirectory dir, IList<String> resources, string owner, string pid) {
      var waiting = new List<String>();
      var owners = new List<String>();
      // Resources are handled one at a time in the given order. Ones locked earlier stay locked
      // when a later one is blocked.
      foreach (var resource in resources) {
        Flower.Directory.Util.DemandLock.Acquire(resource);
        var queue = dir.GetChildren(resource, DirectoryEntryTypes.Message, SortProperty.CreatedOn, SortOrder.Asc, 0, long.MaxValue);
        var lockAcquired = true;
        // The lock is free when the queue is empty, and reentrant when the head message already
        // carries this owner's name.
        if (queue.Count > 0 && queue[0].Name != owner) {
          lockAcquired = false;
        }
        if (lockAcquired) {
          if (queue.Count > 0) {
            var m = (Message) queue[0];
            var b = m.Data;
            // Example: owner A holds the lock with count 2, so this call stores 3 in the same blob
            // format.
            m.Data = (BlobUtil.To<int>(b) + 1).ToBlob(b.Format);
            dir.Save(resource, m);
          }
          else {
            // An empty queue gets a new head message for this owner with count 1. The result of
            // EnqueueMessage is not checked.
            Messaging.EnqueueMessage.Exec(dir, resource, new Message { Name = owner, Data = (1).ToBlob(BlobFormat.TextXml), }, pid);
          }
        }
        else {
          waiting.Add(resource);
          // Every queued name is added, not only the holder's. The list is flat across all blocked
          // resources, so names can repeat.
          foreach (var m in queue) {
            owners.Add(m.Name);
          }
          // The pid is registered as a put-waiter on the blocked resource.
          Wait.Exec(dir, resource, pid, WaitingFolders.PutWaiters);
        }
      }
      return new Dictionary<string, object> {
        { "resources", waiting },
        { "owners",    owners  },
      };
    }
  }
}
