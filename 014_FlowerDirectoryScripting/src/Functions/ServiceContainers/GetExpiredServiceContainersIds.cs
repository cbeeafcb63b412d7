using System;
using System.Collections.Generic;
using System.Linq;
using Jurassic;
using Jurassic.Library;
using Flower.Services;
using Flower.Services.Data;

namespace Flower.Directory.Scripting.Functions.ServiceContainers {
  /// <summary>
  /// Gives the ids of the service containers that were removed or updated after the UpdatedOn the
  /// caller holds for them.
  /// </summary>
  internal class GetExpiredServiceContainersIds: ClrFunction {
    public GetExpiredServiceContainersIds(ScriptEngine engine): base(engine.Function.InstancePrototype, "__getExpiredServiceContainersIds", engine.Function.InstancePrototype) {}

    [JSCallFunction]
    public ArrayInstance Exec(ArrayInstance serviceContainers) {
      try {
        var result = Engine.Array.Construct();
        var ids = Exec(Engine.GetDirectory(), serviceContainers.ElementValues.OfType<DirectoryEntryObject>().Select(obj => obj.Entry).ToList());
        foreach (var id in (IList<string>) ids["expiredServiceContainersIds"]) {
          result.Push(id);
        }
        return result;
      }
      catch (JavaScriptException) {
        throw;
      }
      catch (Exception e) {
        throw new JavaScriptException(ErrorType.Error, e.Message, e);
      }
    }

    [ClrScript]
    public static Dictionary<string, Object> Exec(IDirectory dir, IList<DirectoryEntry> serviceContainers) {
      var expired = new List<string>();
      if (serviceContainers != null) {
        foreach (var sc in serviceContainers) {
          if (!dir.Exists(sc.Id, DateTime.MinValue) || dir.Exists(sc.Id, sc.UpdatedOn)) {
            expired.Add(sc.Id);
          }
        }
      }
      return new Dictionary<string, Object> { { "expiredServiceContainersIds", expired } };
    }
  }
}
