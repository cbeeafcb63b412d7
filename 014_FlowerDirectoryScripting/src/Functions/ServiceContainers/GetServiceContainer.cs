using System;
using System.Collections.Generic;
using System.Linq;
using Jurassic;
using Jurassic.Library;
using Flower.Services;
using Flower.Services.Data;

namespace Flower.Directory.Scripting.Functions.ServiceContainers {
  /// <summary>
  /// Gets a service container together with the global ones, the containers stored in
  /// /Services/Flower that every container under /Services has as parents. The global containers
  /// come back only when they differ from those the caller has (one added, removed or updated
  /// after the caller's UpdatedOn); otherwise the caller keeps its own.
  /// </summary>
  internal class GetServiceContainer: ClrFunction {
    public const string GlobalServiceContainersFolder = "/Services/Flower";

    public GetServiceContainer(ScriptEngine engine): base(engine.Function.InstancePrototype, "__getServiceContainer", engine.Function.InstancePrototype) {}

    [JSCallFunction]
    public ObjectInstance Exec(string serviceContainerPath, object globalServiceContainers) {
      try {
        var known = globalServiceContainers as ArrayInstance;
        var result = Exec(Engine.GetDirectory(), serviceContainerPath,
          known == null ? null : known.ElementValues.OfType<DirectoryEntryObject>().Select(obj => obj.Entry).ToList());
        var ret = Engine.Object.Construct();
        object value;
        if (result.TryGetValue("globalServiceContainers", out value)) {
          var array = Engine.Array.Construct();
          foreach (var entry in (IList<DirectoryEntry>) value) {
            array.Push(JsConvert.EntryToObject(Engine, entry));
          }
          ret.Set("globalServiceContainers", array);
        }
        if (result.TryGetValue("serviceContainer", out value)) {
          ret.Set("serviceContainer", JsConvert.EntryToObject(Engine, (DirectoryEntry) value));
        }
        return ret;
      }
      catch (JavaScriptException) {
        throw;
      }
      catch (Exception e) {
        throw new JavaScriptException(ErrorType.Error, e.Message, e);
      }
    }

    [ClrScript]
    public static Dictionary<string, Object> Exec(IDirectory dir, string serviceContainerPath, IList<DirectoryEntry> globalServiceContainers) {
      var result = new Dictionary<string, Object>();
      var known = globalServiceContainers ?? new List<DirectoryEntry>();
      var current = dir.GetChildren(GlobalServiceContainersFolder, DirectoryEntryTypes.ServiceContainer, SortProperty.Default, SortOrder.Asc, 0, long.MaxValue);
      if (current.Count != known.Count ||
          current.Any(sc => !known.Any(k => k.Id == sc.Id && k.UpdatedOn >= sc.UpdatedOn))) {
        result.Add("globalServiceContainers", current);
      }
      var serviceContainer = dir.Get(serviceContainerPath);
      if (serviceContainer != null) {
        result.Add("serviceContainer", serviceContainer);
      }
      return result;
    }
  }
}
