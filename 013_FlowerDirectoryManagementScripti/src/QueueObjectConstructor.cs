/*
 * Script function "queue(path)" that splits the path into a folder path and a final segment. It
 * loads the folder from the "$dir" directory, resolves the service named by that segment as an
 * IQueueService, and returns it wrapped in a QueueObject.
 */
using System;
using Flower.Directory.Scripting;
using Flower.Directory.Util;
using Flower.Services;
using Flower.Services.Data;
using Jurassic;
using Jurassic.Library;

namespace Flower.Directory.Management.Scripting
{
    public class QueueObjectConstructor: ClrFunction
    {
        public QueueObjectConstructor(ScriptEngine engine) : base(engine.Function.InstancePrototype, "queue", engine.Object.InstancePrototype) {}

        [JSCallFunction]
        public QueueObject Create(string queuePath)
        {
            // Scripts must have set "$dir" to a DirectoryObject before calling queue().
            var directory = Engine.GetGlobalValue("$dir") as DirectoryObject;
            if(directory == null) {
                throw new JavaScriptException(ErrorType.Error, "The directory is not initialized");
            }

            try {
                string path, name;
                // The final segment names the queue service; the rest of the path names the entry
                // that holds it.
                DirectoryUtil.CutPathTailSegment(queuePath, out path, out name);

                var folder = directory.Directory.Get(path);

                if(folder == null) {
                    throw new JavaScriptException(ErrorType.Error, "The entry not found");
                }

                var queue = DirectoryUtil.GetService<IQueueService>(folder, name);

                if(queue == null) {
                    throw new JavaScriptException(ErrorType.Error, "The queue doesn't exist");
                }

                return new QueueObject(Engine.Object.InstancePrototype, queue);
            }
            catch(Exception ex) {
                // Errors raised in the checks above are rethrown unchanged so the script sees
                // their own text. Only other exceptions get the "Failed to create an instance of a
                // queue" prefix.
                if(ex is JavaScriptException) {
                    throw;
                }
                throw new JavaScriptException(ErrorType.Error, String.Format("Failed to create an instance of a queue: {0}", ex.Message), ex);
            }
        }
    }
}
