using System;
using System.IO;
using Jurassic;
using Jurassic.Library;

namespace Flower.Directory.Management.Scripting
{
    /// <summary>
    /// Exposed to scripts as $fs; gives scripts the text of files on the local file system.
    /// </summary>
    public class FileSystemObject : ObjectInstance
    {
        public FileSystemObject(ScriptEngine engine) : base(engine.Object.InstancePrototype)
        {
            PopulateFunctions();
        }

        [JSFunction(Name = "readText")]
        public string ReadText(string path)
        {
            try {
                return File.ReadAllText(path);
            }
            catch(Exception ex) {
                throw new JavaScriptException(ErrorType.Error, ex.Message, ex);
            }
        }
    }
}
