using System;
using System.Collections.Generic;
using System.Globalization;
using Jurassic;
using Jurassic.Library;
using Flower.Services;
using Flower.Services.Data;

namespace Flower.Directory.Scripting.Functions.Waiting {
  /// <summary>
  /// Lists a page of the processor's suspension links made by Suspend: the pids, the moments to
  /// resume them (JS dates) and the link ids, in three lists of the same length.
  /// </summary>
  internal class GetSuspended: ClrFunction {
    public GetSuspended(ScriptEngine engine): base(engine.Function.InstancePrototype, "__getSuspended", engine.Function.InstancePrototype) {}

    [JSCallFunction]
    public ObjectInstance Exec(string processorName, int offset, int limit) {
      try {
        var result = Exec(Engine.GetDirectory(), processorName, offset, limit);
        return Engine.Object.Construct()
          .Set("pids", (ICollection<string>) result["pids"])
          .Set("timeouts", (ICollection<double>) result["timeouts"])
          .Set("linkIds", (ICollection<string>) result["linkIds"]);
      }
      catch (JavaScriptException) {
        throw;
      }
      catch (Exception e) {
        throw new JavaScriptException(ErrorType.Error, e.Message, e);
      }
    }

    [ClrScript]
    public static Dictionary<string, Object> Exec(IDirectory dir, string processorName, int offset, int limit) {
      var pids     = new List<string>();
      var timeouts = new List<double>();
      var linkIds  = new List<string>();
      var links = dir.GetChildren("/Processors/" + processorName + "/Suspended", DirectoryEntryTypes.Link, SortProperty.CreatedOn, SortOrder.Asc, offset, limit);
      foreach (Link link in links) {
        pids.Add(link.Target);
        timeouts.Add(double.Parse(link.Name.Substring(link.Name.LastIndexOf(':') + 1), CultureInfo.InvariantCulture));
        linkIds.Add(link.Id);
      }
      return new Dictionary<string, Object> { { "pids", pids }, { "timeouts", timeouts }, { "linkIds", linkIds } };
    }
  }
}
