using System;
using System.Collections.Generic;
using Jurassic;
using Jurassic.Library;
using Flower.Directory.Util;
using Flower.Services;

namespace Flower.Directory.Scripting.Functions.Waiting {
  /// <summary>
  /// Joins a process: unless it has finished, the waiter is parked on the process's Waiters
  /// folder, which ChangeProcessStatus releases when the process finishes.
  /// </summary>
  internal class WaitProcess: ClrFunction {
    public WaitProcess(ScriptEngine engine): base(engine.Function.InstancePrototype, "__waitProcess", engine.Function.InstancePrototype) {}

    [JSCallFunction]
    public ObjectInstance Exec(string pid, string waiterPid) {
      try {
        var result = Exec(Engine.GetDirectory(), pid, waiterPid);
        return Engine.Object.Construct().Set("wait", (bool) result["wait"]).Set("waitLinkId", (string) result["waitLinkId"]);
      }
      catch (JavaScriptException) {
        throw;
      }
      catch (Exception e) {
        throw new JavaScriptException(ErrorType.Error, e.Message, e);
      }
    }

    [ClrScript]
    public static Dictionary<string, Object> Exec(IDirectory dir, string pid, string waiterPid) {
      // Taken before the status is read, so the process cannot finish between the check and the
      // new waiter link.
      Flower.Directory.Util.DemandLock.Acquire(pid);
      var path = dir.GetPathById(pid);
      if (DirectoryUtil.LastPathSegment(DirectoryUtil.AncestorPath(path, 1)) == "Finished") {
        return new Dictionary<string, Object> { { "wait", false }, { "waitLinkId", null } };
      }
      return new Dictionary<string, Object> { { "wait", true }, { "waitLinkId", Wait.Exec(dir, path, waiterPid, WaitingFolders.Waiters) } };
    }
  }
}
