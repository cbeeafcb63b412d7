/*
 * Script function "__demandLock" passes a resource name to the utility DemandLock.Acquire, with
 * its other three arguments null, and turns failures into script errors.
 */
using System;
using Jurassic;
using Jurassic.Library;
using Flower.Directory.Util;

namespace Flower.Directory.Scripting {
  internal class DemandLock: ClrFunction {
    public DemandLock(ScriptEngine engine): base(engine.Function.InstancePrototype, "__demandLock", engine.Object.InstancePrototype) {}

    [JSCallFunction]
    public void Exec(string resource) {
      try {
        Flower.Directory.Util.DemandLock.Acquire(resource, null, null, null);
      }
      catch (JavaScriptException) {
        // Script exceptions are rethrown unchanged. Any other exception becomes a script Error
        // that keeps the message and carries the original as its inner exception.
        throw;
      }
      catch (Exception e) {
        throw new JavaScriptException(ErrorType.Error, e.Message, e);
      }
    }
  }
}
