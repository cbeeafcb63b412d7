using System;
using System.Collections.Generic;
using Jurassic;
using Jurassic.Library;
using Flower.Services;
using Flower.Services.Data;

namespace Flower.Directory.Scripting.Functions.Misc {
  /// <summary>
  /// Gets an entry, following links to their targets; for example "/Assemblies/A/Latest" as a link
  /// to "/Assemblies/A/1.0.0.0" gives that assembly. The result is missing when nothing is found.
  /// </summary>
  internal class GetResolveLinks: ClrFunction {
    public GetResolveLinks(ScriptEngine engine): base(engine.Function.InstancePrototype, "__getResolveLinks", engine.Function.InstancePrototype) {}

    [JSCallFunction]
    public object Exec(string path) {
      try {
        var result = Exec(Engine.GetDirectory(), path);
        return result == null ? (object) Null.Value : JsConvert.EntryToObject(Engine, (DirectoryEntry) result["result"]);
      }
      catch (JavaScriptException) {
        throw;
      }
      catch (Exception e) {
        throw new JavaScriptException(ErrorType.Error, e.Message, e);
      }
    }

    [ClrScript]
    public static Dictionary<string, Object> Exec(IDirectory dir, string path) {
      var entry = dir.Get(path);
      while (entry is Link) {
        entry = dir.Get(((Link) entry).Target);
      }
      return entry == null ? null : new Dictionary<string, Object> { { "result", entry } };
    }
  }
}
