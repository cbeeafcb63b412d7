/*
 * Applies ChangeProcessStatus to each pid in order, with the same target status. The script
 * wrapper converts every array element to a string first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jurassic;
using Jurassic.Library;
using Flower.Directory.Scripting.Functions.Waiting;
using Flower.Directory.Util;
using Flower.Services;

namespace Flower.Directory.Scripting.Functions.Processes {
  internal class ChangeProcessStatuses: ClrFunction {
    public ChangeProcessStatuses(ScriptEngine engine): base(engine.Function.InstancePrototype, "__changeProcessesStatuses", engine.Function.InstancePrototype) {}

    [JSCallFunction]
    public void Exec(ArrayInstance pids, string status) {
      try {
        var dir = Engine.GetDirectory();
        Exec(dir, pids.ElementValues.Select(itm => itm.ToString()).ToArray(), status);
      }
      catch (JavaScriptException) {
        throw;
      }
      catch (Exception e) {
        throw new JavaScriptException(ErrorType.Error, e.Message, e);
      }
    }

    [ClrScript]
    public static void Exec(IDirectory dir, IList<String> pids, string status) {
      // No results are collected. An exception on one pid stops the loop, so later pids are not
      // processed.
      foreach (var pid in pids) {
        ChangeProcessStatus.Exec(dir, pid, status);
      }
    }
  }
}
