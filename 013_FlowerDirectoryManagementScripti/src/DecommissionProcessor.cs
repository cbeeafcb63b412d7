/*
 * Looks up the script global $dir, fails with a script Error when it is not a DirectoryObject, and
 * turns any failure of the directory removal into a JavaScript Error.
 */
using System;
using Flower.Directory.Scripting;
using Jurassic;
using Jurassic.Library;

namespace Flower.Directory.Management.Scripting
{
    /// <summary>
    /// Exposed to scripts as decommissionProcessor(name); removes the processor's link under
    /// /Processors/Active, so no new process is sent to it.
    /// </summary>
    public class DecommissionProcessor: ClrFunction
    {
        public DecommissionProcessor(ScriptEngine engine) : base(engine.Function.InstancePrototype, "decommissionProcessor", engine.Object.InstancePrototype) {}

        [JSCallFunction]
        public void Exec(string processorName)
        {
            var directory = Engine.GetGlobalValue("$dir") as DirectoryObject;
            if(directory == null) {
                throw new JavaScriptException(ErrorType.Error, "The directory is not initialized.");
            }

            try {
                // The processor name is appended as given, so a name containing slashes points
                // deeper under /Processors/Active.
                directory.Directory.Remove("/Processors/Active/" + processorName);
            }
            catch(Exception ex) {
                // The original exception is kept as the inner exception.
                throw new JavaScriptException(ErrorType.Error, String.Format("Failed to decommission the processor: {0}.", ex.Message), ex);
            }
        }
    }
}
