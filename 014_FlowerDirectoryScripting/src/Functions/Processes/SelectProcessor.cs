/*
 * Chooses a processor name for a workflow. It uses the directory's processes dispatcher when the
 * directory provides one. Otherwise it falls back to the oldest link under /Processors/Active.
 */
using System;
using System.Collections.Generic;
using Jurassic;
using Jurassic.Library;
using Flower.Directory.Host;
using Flower.Directory.Util;
using Flower.Services;

namespace Flower.Directory.Scripting.Functions.Processes {
  internal class SelectProcessor: ClrFunction {
    public SelectProcessor(ScriptEngine engine): base(engine.Function.InstancePrototype, "__selectProcessor", engine.Function.InstancePrototype) {}

    [JSCallFunction]
    public string Exec(string workflow) {
      try {
        var info = Exec(Engine.GetDirectory(), workflow);
        // With no processor available, script code receives null.
        return info == null ? null : (string) info["processor"];
      }
      catch (JavaScriptException) {
        throw;
      }
      catch (Exception e) {
        throw new JavaScriptException(ErrorType.Error, e.Message, e);
      }
    }

    [ClrScript]
    public static Dictionary<string, Object> Exec(IDirectory dir, string workflow) {
      var holder = dir as IProcessesDispatcherHolder;
      var dispatcher = holder == null ? null : holder.ProcessesDispatcher;
      // The fallback ignores workflow and picks the earliest-created active processor link by
      // name.
      if (dispatcher == null) {
        var processors = dir.GetChildrenInfo("/Processors/Active", Services.Data.DirectoryEntryTypes.Link, Services.Data.SortProperty.CreatedOn, Services.Data.SortOrder.Asc, 0, 1);
        // No active processor links means a null result.
        if (processors.Count <= 0) {
          return null;
        }
        return new Dictionary<string, Object> { { "processor", processors[0].Name } };
      }
      return new Dictionary<string, Object> { { "processor", dispatcher.SelectProcessor(workflow) } };
    }
  }
}
