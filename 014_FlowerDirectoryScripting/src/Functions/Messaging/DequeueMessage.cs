/*
 * Takes the oldest message from a queue. If the queue is empty, it registers the caller as a
 * get-waiter. A successful take frees a slot, so it releases one put-waiter, which may be a
 * producer blocked on capacity.
 */
using System;
using System.Collections.Generic;
using System.Transactions;
using Jurassic;
using Jurassic.Library;
using Flower.Directory.Scripting.Functions.Waiting;
using Flower.Directory.Util;
using Flower.Services;

namespace Flower.Directory.Scripting.Functions.Messaging {
  internal class DequeueMessage: ClrFunction {
    public DequeueMessage(ScriptEngine engine): base(engine.Function.InstancePrototype, "__dequeueMessage", engine.Function.InstancePrototype) {}

    [JSCallFunction]
    public object Exec(string subset, string pid) {
      try {
        var dir  = Engine.GetDirectory();
        var info = Exec(dir, subset, pid);
        // A null result becomes script null. Otherwise the removed message is wrapped as a
        // MessageObject.
        return info == null ? (object) Null.Value : new DirectoryEntries.MessageObject(Engine.Object.InstancePrototype, (Services.Data.Message) info["message"]);
      }
      catch (JavaScriptException) {
        throw;
      }
      catch (Exception e) {
        throw new JavaScriptException(ErrorType.Error, e.Message, e);
      }
    }

    [ClrScript]
    public static Dictionary<string, Object> Exec(IDirectory dir, string subset, string pid) {
      Flower.Directory.Util.DemandLock.Acquire(subset);
      // Sorting by CreatedOn ascending with a limit of 1 picks the oldest message only.
      var children = dir.GetChildren(subset, Services.Data.DirectoryEntryTypes.Message, Services.Data.SortProperty.CreatedOn, Services.Data.SortOrder.Asc, 0, 1);
      if (children.Count == 0) {
        // The pid is recorded as waiting to get, and the caller sees null instead of a message.
        Wait.Exec(dir, subset, pid, WaitingFolders.GetWaiters);
        return null;
      }
      // The message is removed by Id. Its data is still returned from the entry already read.
      dir.Remove(children[0].Id);
      ReleaseWaiters.Exec(dir, subset, WaitingFolders.PutWaiters, 1);
      return new Dictionary<string, Object> { { "message", children[0] } };
    }
  }
}
