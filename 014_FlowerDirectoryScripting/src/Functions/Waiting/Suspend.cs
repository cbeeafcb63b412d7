using System;
using System.Collections.Generic;
using System.Globalization;
using Jurassic;
using Jurassic.Library;
using Flower.Directory.Scripting.Functions.Processes;
using Flower.Directory.Util;
using Flower.Services;
using Flower.Services.Data;

namespace Flower.Directory.Scripting.Functions.Waiting {
  /// <summary>
  /// Suspends a process until a moment: the process is set to Waiting, and a link to it is kept
  /// under /Processors/{processor}/Suspended, named "{pid}:{until}" with until as a JS date. The
  /// processor resumes it at that moment (see GetSuspended) and removes the link.
  /// </summary>
  internal class Suspend: ClrFunction {
    public Suspend(ScriptEngine engine): base(engine.Function.InstancePrototype, "__suspend", engine.Function.InstancePrototype) {}

    [JSCallFunction]
    public string Exec(string pid, double until) {
      try {
        return (string) Exec(Engine.GetDirectory(), pid, until)["linkId"];
      }
      catch (JavaScriptException) {
        throw;
      }
      catch (Exception e) {
        throw new JavaScriptException(ErrorType.Error, e.Message, e);
      }
    }

    [ClrScript]
    public static Dictionary<string, Object> Exec(IDirectory dir, string pid, double until) {
      Flower.Directory.Util.DemandLock.Acquire(pid);
      var processorPath = DirectoryUtil.AncestorPath(dir.GetPathById(pid), 2);
      var linkId = dir.Save(processorPath + "/Suspended", new Link {
        Name   = pid + ":" + until.ToString("R", CultureInfo.InvariantCulture),
        Target = pid
      });
      ChangeProcessStatus.Exec(dir, pid, "Waiting");
      return new Dictionary<string, Object> { { "linkId", linkId } };
    }
  }
}
