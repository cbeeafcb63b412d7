using System;
using System.Linq;
using Jurassic;
using Jurassic.Library;
using Flower.Directory.Scripting.DirectoryEntries;
using Flower.Services.Data;
using Flower.Directory.Host;
using Flower.Services;

namespace Flower.Directory.Scripting.Functions {
  /// <summary>
  /// Picks the processor that should run a new process of a workflow; scripts get
  /// __selectProcessor from Processes.SelectProcessor, and StartProcess calls Select.
  /// </summary>
  internal class SelectProcessor : ClrFunction {
    public SelectProcessor(ScriptEngine engine)
      :base(engine.Function.InstancePrototype, "__selectProcessor", engine.Function.InstancePrototype)
    {
    }

    [JSCallFunction]
    public string Exec(string workflow) {
      try {
        var dirObj = base.Engine.GetGlobalValue("$dir") as DirectoryObject;
        if (dirObj == null) {
          throw new JavaScriptException(ErrorType.Error, "The directory is not set.");
        }

        var dir = dirObj.Directory;
        return Select(dir, workflow);
      }
      catch (JavaScriptException) {
        throw;
      }
      catch (Exception ex) {
        throw new JavaScriptException(ErrorType.Error, ex.Message, ex);
      }
    }

    public static string Select(IDirectory dir, string workflow) {
      var holder = dir as IProcessesDispatcherHolder;
      IProcessesDispatcher dispatcher;

      // Without a dispatcher, falls back to the first active processor link, or null when none
      // is active.
      if (holder == null || (dispatcher = holder.ProcessesDispatcher) == null) {
        var list = dir.GetChildrenInfo(
          "/Processors/Active", DirectoryEntryTypes.Link, SortProperty.Default, SortOrder.Asc, 0, 1);

        if (list.Count <= 0) {
          return null;
        } 
        else {
          return list[0].Name;
        }
      }
      else {
        // With a dispatcher, the dispatcher alone decides; the workflow argument is used only
        // here.
        return dispatcher.SelectProcessor(workflow);
      }
    }
  }
}
