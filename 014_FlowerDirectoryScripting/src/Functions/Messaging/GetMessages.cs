/*
 * Reads a page of messages from a subset without removing them. If the page is empty, the caller
 * is registered as a get-waiter, but the empty list is still returned. The script wrapper wraps
 * each message as a MessageObject in a new array.
 */
using System;
using System.Collections.Generic;
using Jurassic;
using Jurassic.Library;
using Flower.Directory.Scripting.Functions.Waiting;
using Flower.Directory.Util;
using Flower.Services;
using Flower.Services.Data;

namespace Flower.Directory.Scripting.Functions.Messaging {
  internal class GetMessages: ClrFunction {
    public GetMessages(ScriptEngine engine): base(engine.Function.InstancePrototype, "__getMessages", engine.Function.InstancePrototype) {}

    [JSCallFunction]
    public ArrayInstance Exec(string subset, int property, int order, double offset, double limit, object pidObj) {
      try {
        var dir    = Engine.GetDirectory();
        var pid    = JsConvert.ObjectToString(pidObj);
        var result = Engine.Array.Construct();
        var info   = Exec(dir, subset, property, order, offset, limit, pid);
        foreach (Services.Data.Message m in (IList<DirectoryEntry>) info["messages"]) {
          result.Push(new DirectoryEntries.MessageObject(Engine.Object.InstancePrototype, m));
        }
        return result;
      }
      catch (JavaScriptException) {
        throw;
      }
      catch (Exception e) {
        throw new JavaScriptException(ErrorType.Error, e.Message, e);
      }
    }

    [ClrScript]
    public static Dictionary<string, Object> Exec(IDirectory dir, string subset, int property, int order, double offset, double limit, string pid) {
      var messages = new List<DirectoryEntry>();
      // The property and order ints are cast straight to the SortProperty and SortOrder enums. The
      // offset and limit doubles from script are truncated to long.
      var children = dir.GetChildren(subset, DirectoryEntryTypes.Message, (SortProperty) property, (SortOrder) order, (long) offset, (long) limit);
      if (children.Count == 0) {
        Wait.Exec(dir, subset, pid, WaitingFolders.GetWaiters);
      }
      // Every child is cast to Message. This matches the Message type filter used in the query
      // above.
      foreach (Services.Data.Message m in children) {
        messages.Add(m);
      }
      return new Dictionary<string, Object> { { "messages", messages } };
    }
  }
}
