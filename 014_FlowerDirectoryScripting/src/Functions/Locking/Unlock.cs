/*
 * Releases one level of the reentrant locks that Lock.Exec takes. It decrements the count in the
 * owner's message under each resource and removes the message when the count reaches zero.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Transactions;
using Jurassic;
using Jurassic.Library;
using Flower.Directory.Scripting.Functions.Waiting;
using Flower.Directory.Util;
using Flower.Services;
using Flower.Services.Data;

namespace Flower.Directory.Scripting.Functions.Locking {
  internal class Unlock: ClrFunction {
    public Unlock(ScriptEngine engine): base(engine.Function.InstancePrototype, "__unlock", engine.Function.InstancePrototype) {}

    [JSCallFunction]
    public void Exec(ArrayInstance resources, string owner) {
      try {
        var dir = Engine.GetDirectory();
        Exec(dir, resources.ElementValues.Select(el => el.ToString()).ToArray(), owner);
      }
      catch (JavaScriptException) {
        throw;
      }
      catch (Exception e) {
        throw new JavaScriptException(ErrorType.Error, e.Message, e);
      }
    }

    [ClrScript]
    public static void Exec(IDirectory dir, IList<String> resources, string owner) {
      foreach (var resource in resources) {
        Flower.Directory.Util.DemandLock.Acquire(resource);
        // The owner's message is looked up by path as resource/owner. If it is missing, this
        // resource is skipped and no waiter is released.
        var m = dir.Get(resource + "/" + owner) as Message;
        if (m != null) {
          var b = m.Data;
          var count = BlobUtil.To<int>(b) - 1;
          // Example: a count of 1 drops to 0, and the message is removed. This lets the next
          // queued message become the head, and with it the next holder.
          if (count == 0) {
            dir.Remove(m.Id);
          }
          else {
            m.Data = count.ToBlob(b.Format);
            dir.Save(null, m);
          }
          // One put-waiter is released after every decrement, whether or not the lock became free.
          ReleaseWaiters.Exec(dir, resource, WaitingFolders.PutWaiters, 1);
        }
      }
    }
  }
}
