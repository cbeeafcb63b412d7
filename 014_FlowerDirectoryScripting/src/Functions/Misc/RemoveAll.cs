using System;
using System.Collections.Generic;
using System.Linq;
using Jurassic;
using Jurassic.Library;
using Flower.Services;

namespace Flower.Directory.Scripting.Functions.Misc {
  /// <summary>
  /// Removes several entries at once, given by path or id, such as the waiter links a process
  /// left behind. Entries already gone (a waiter link removed when it was released) are skipped.
  /// </summary>
  internal class RemoveAll: ClrFunction {
    public RemoveAll(ScriptEngine engine): base(engine.Function.InstancePrototype, "__removeAll", engine.Function.InstancePrototype) {}

    [JSCallFunction]
    public void Exec(ArrayInstance items) {
      try {
        Exec(Engine.GetDirectory(), items.ElementValues.Select(el => el.ToString()).ToArray());
      }
      catch (JavaScriptException) {
        throw;
      }
      catch (Exception e) {
        throw new JavaScriptException(ErrorType.Error, e.Message, e);
      }
    }

    [ClrScript]
    public static void Exec(IDirectory dir, IList<String> items) {
      if (items == null) {
        return;
      }
      foreach (var item in items) {
        if (dir.Exists(item, DateTime.MinValue)) {
          dir.Remove(item);
        }
      }
    }
  }
}
