/*
 * Enqueues a batch of messages into one subset in order and reports how many were added. It stops
 * at the first message EnqueueMessage rejects, so the count is also the index of the first
 * rejected message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Transactions;
using Jurassic;
using Jurassic.Library;
using Flower.Directory.Util;
using Flower.Services;
using Flower.Services.Data;

namespace Flower.Directory.Scripting.Functions.Messaging {
  internal class EnqueueMultipleMessages: ClrFunction {
    public EnqueueMultipleMessages(ScriptEngine engine): base(engine.Function.InstancePrototype, "__enqueueMultipleMessages", engine.Function.InstancePrototype) {}

    [JSCallFunction]
    public int Exec(string subset, ArrayInstance messages) {
      try {
        var dir = Engine.GetDirectory();
        // Each array element is cast to MessageObject. Any other value throws an
        // InvalidCastException, which is turned into a script Error below.
        return (int) Exec(dir, subset, messages.ElementValues.Select(el => ((DirectoryEntries.MessageObject) el).Entry).ToArray())["result"];
      }
      catch (JavaScriptException) {
        throw;
      }
      catch (Exception e) {
        throw new JavaScriptException(ErrorType.Error, e.Message, e);
      }
    }

    [ClrScript]
    public static Dictionary<string, Object> Exec(IDirectory dir, string subset, IList<DirectoryEntry> messages) {
      var enqueued = 0;
      foreach (var message in messages) {
        // A null pid is passed to each call. Failure is detected by reference to the shared
        // FalseResult. Example: capacity 2, empty queue, 3 messages: two are saved, the third is
        // rejected, and the result is 2.
        if (EnqueueMessage.Exec(dir, subset, (Services.Data.Message) message, null) == EnqueueMessage.FalseResult) {
          break;
        }
        enqueued++;
      }
      return new Dictionary<string, Object> { { "result", enqueued } };
    }
  }
}
