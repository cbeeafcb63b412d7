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
  /// Wakes the processes parked on a resource by Wait, oldest first: each waiter link is removed
  /// and its process is set back to Pending.
  /// </summary>
  internal class ReleaseWaiters: ClrFunction {
    public ReleaseWaiters(ScriptEngine engine): base(engine.Function.InstancePrototype, "__releaseWaiters", engine.Function.InstancePrototype) {}

    [JSCallFunction]
    public int Exec(string subset, string waitersFolder, int count) {
      try {
        return Exec(Engine.GetDirectory(), subset, waitersFolder, count);
      }
      catch (JavaScriptException) {
        throw;
      }
      catch (Exception e) {
        throw new JavaScriptException(ErrorType.Error, e.Message, e);
      }
    }

    /// <summary>
    /// Gives the number of processes set to Pending, at most count. A link whose process is no
    /// longer Waiting (woken by another resource, or gone) is removed without counting.
    /// </summary>
    public static int Exec(IDirectory dir, string subset, string waitersFolder, int count) {
      var folder = (DirectoryUtil.IsId(subset) ? dir.GetPathById(subset) : subset) + waitersFolder;
      var released = 0;
      while (released < count) {
        var waiters = dir.GetChildren(folder, DirectoryEntryTypes.Link, SortProperty.CreatedOn, SortOrder.Asc, 0, 1);
        if (waiters.Count == 0) {
          break;
        }
        var pid = ((Link) waiters[0]).Target;
        dir.Remove(waiters[0].Id);
        if (dir.Exists(pid, DateTime.MinValue) &&
            DirectoryUtil.LastPathSegment(DirectoryUtil.AncestorPath(dir.GetPathById(pid), 1)) == "Waiting") {
          ChangeProcessStatus.Exec(dir, pid, "Pending");
          released++;
        }
      }
      return released;
    }
  }
}
