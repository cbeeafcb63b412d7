/*
 * Deletes one message, given by id or by path, from its queue and releases one put-waiter on that
 * queue. The id is resolved to a path first, because the lock and the waiter folder both use the
 * parent (subset) path.
 */
using System;
using Jurassic;
using Jurassic.Library;
using Flower.Directory.Scripting.Functions.Waiting;
using Flower.Directory.Util;
using Flower.Services;

namespace Flower.Directory.Scripting.Functions.Messaging {
  internal class RemoveMessage: ClrFunction {
    public RemoveMessage(ScriptEngine engine): base(engine.Function.InstancePrototype, "__removeMessage", engine.Function.InstancePrototype) {}

    [JSCallFunction]
    public void Exec(string message) {
      try {
        var dir = Engine.GetDirectory();
        Exec(dir, message);
      }
      catch (JavaScriptException) {
        throw;
      }
      catch (Exception e) {
        throw new JavaScriptException(ErrorType.Error, e.Message, e);
      }
    }

    [ClrScript]
    public static void Exec(IDirectory dir, string message) {
      if (DirectoryUtil.IsId(message)) {
        message = dir.GetPathById(message);
      }
      // The parent path of the message is its queue. It is locked before the removal.
      string subset = DirectoryUtil.AncestorPath(message, 1);
      Flower.Directory.Util.DemandLock.Acquire(subset);
      dir.Remove(message);
      ReleaseWaiters.Exec(dir, subset, WaitingFolders.PutWaiters, 1);
    }
  }
}
