/*
 * Moves a process entry between status folders. The entry's parent folder name is its current
 * status, and the folder above that is the processor. A move to "Finished" releases every waiter
 * on the finished process.
 */
using System;
using Jurassic;
using Jurassic.Library;
using Flower.Directory.Scripting.Functions.Waiting;
using Flower.Directory.Util;
using Flower.Services;

namespace Flower.Directory.Scripting.Functions.Processes {
  internal class ChangeProcessStatus: ClrFunction {
    public ChangeProcessStatus(ScriptEngine engine): base(engine.Function.InstancePrototype, "__changeProcessStatus", engine.Function.InstancePrototype) {}

    [JSCallFunction]
    public void Exec(string pid, string status) {
      try {
        Exec(Engine.GetDirectory(), pid, status);
      }
      catch (JavaScriptException) {
        throw;
      }
      catch (Exception e) {
        throw new JavaScriptException(ErrorType.Error, e.Message, e);
      }
    }

    [ClrScript]
    public static void Exec(IDirectory dir, string pid, string status) {
      Flower.Directory.Util.DemandLock.Acquire(pid);
      var path          = dir.GetPathById(pid);
      var processorPath = DirectoryUtil.AncestorPath(path, 2);
      // The move happens only when the current parent folder name differs from the requested
      // status. Repeating the same status does nothing.
      if (DirectoryUtil.LastPathSegment(DirectoryUtil.AncestorPath(path, 1)) != status) {
        dir.Move(pid, processorPath + "/" + status);
        if (status == "Finished") {
          // Int32.MaxValue releases all waiters registered under the process's new path in
          // Finished.
          ReleaseWaiters.Exec(dir, processorPath + "/Finished/" + pid, WaitingFolders.Waiters, Int32.MaxValue);
        }
      }
    }
  }
}
