/*
 * Script function "processor(name)" that reads the directory from the "$dir" global and loads the
 * entry under /Processors with that name. It checks that the entry is a Processor with a
 * configuration, resolves its "processor" service, and returns the service wrapped in a
 * ProcessorObject. Any failure reaches the script as an Error.
 */
using Jurassic;
using Jurassic.Library;
using System;
using Flower.Directory.Scripting;
using Flower.Directory.Util;
using Flower.Services;
using Flower.Services.Data;

namespace Flower.Directory.Management.Scripting
{
    public class ProcessorObjectConstructor: ClrFunction
    {
        public ProcessorObjectConstructor(ScriptEngine engine) : base(engine.Function.InstancePrototype, "processor", engine.Object.InstancePrototype) {}

        [JSCallFunction]
        public ProcessorObject Create(string processorName)
        {
            // Scripts must have set "$dir" to a DirectoryObject before calling processor();
            // otherwise the call fails at once.
            var directory = Engine.GetGlobalValue("$dir") as DirectoryObject;
            if(directory == null) {
                throw new JavaScriptException(ErrorType.Error, "The directory is not initialized.");
            }

            try {
                // The name is appended verbatim, so "cpu1" looks up "/Processors/cpu1".
                var entry = directory.Directory.Get("/Processors/" + processorName);

                // A missing entry, or an entry of another kind, fails this cast and is reported as
                // not found.
                var processorEntry = entry as Processor;
                if(processorEntry == null) {
                    throw new JavaScriptException(ErrorType.Error, "The processor not found.");
                }

                if(processorEntry.Configuration == null) {
                    throw new JavaScriptException(ErrorType.Error, "The processor has no endpoint configured property.");
                }

                var processor = DirectoryUtil.GetService<IProcessor>(processorEntry, "processor");
                if(processor == null) {
                    throw new JavaScriptException(ErrorType.Error, "The processor has no endpoint configured property.");
                }

                return new ProcessorObject(Engine.Object.InstancePrototype, processor);
            }
            catch (Exception ex) {
                throw new JavaScriptException(ErrorType.Error, String.Format("Failed to create an instance of a processor: {0}.", ex.Message), ex);
            }
        }
    }
}
