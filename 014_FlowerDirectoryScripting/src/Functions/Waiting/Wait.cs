using System;
using System.Collections.Generic;
using Jurassic;
using Jurassic.Library;
using Flower.Directory.Scripting.Functions.Processes;
using Flower.Directory.Util;
using Flower.Services;
using Flower.Services.Data;

namespace Flower.Directory.Scripting.Functions.Waiting {
  /// <summary>
  /// Parks a process on a resource: a link named by the pid is kept under the resource's waiter
  /// folder, and the process is set to Waiting until ReleaseWaiters sets it back to Pending.
  /// </summary>
  internal class Wait: ClrFunction {
    public Wait(ScriptEngine engine): base(engine.Function.InstancePrototype, "__wait", engine.Function.InstancePrototype) {}

    [JSCallFunction]
    public string Exec(string subset, object pidObj, string waitersFolder) {
      try {
        return Exec(Engine.GetDirectory(), subset, JsConvert.ObjectToString(pidObj), waitersFolder);
      }
      catch (JavaScriptException) {
        throw;
      }
      catch (Exception e) {
        throw new JavaScriptException(ErrorType.Error, e.Message, e);
      }
    }

    /// <summary>
    /// Gives the id of the waiter link. A null pid means the caller does not wait, and nothing is
    /// saved. A process already waiting on the resource keeps its link.
    /// </summary>
    public static string Exec(IDirectory dir, string subset, string pid, string waitersFolder) {
      if (pid == null) {
        return null;
      }
      var folder = (DirectoryUtil.IsId(subset) ? dir.GetPathById(subset) : subset) + waitersFolder;
      var link = dir.GetInfo(folder + "/" + pid);
      var linkId = link != null ? link.Id : dir.Save(folder, new Link { Name = pid, Target = pid });
      ChangeProcessStatus.Exec(dir, pid, "Waiting");
      return linkId;
    }
  }
}
