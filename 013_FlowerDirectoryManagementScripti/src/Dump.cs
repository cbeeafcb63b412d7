using System;
using Flower.Directory.Scripting;
using Flower.Directory.Util;
using Flower.Services.Data;
using Jurassic;
using Jurassic.Library;

namespace Flower.Directory.Management.Scripting
{
    /// <summary>
    /// Exposed to scripts as dump(entryOrPath); prints a directory entry with all its fields as
    /// XML.
    /// </summary>
    public class Dump: ClrFunction
    {
        public Dump(ScriptEngine engine) : base(engine.Function.InstancePrototype, "dump", engine.Object.InstancePrototype) {}

        [JSCallFunction]
        public void Exec(object what)
        {
            try {
                DirectoryEntry entry;
                if(what is DirectoryEntryObject) {
                    entry = ((DirectoryEntryObject)what).Entry;
                }
                else {
                    var directory = Engine.GetGlobalValue("$dir") as DirectoryObject;
                    if(directory == null) {
                        throw new InvalidOperationException("The directory is not initialized.");
                    }
                    entry = directory.Directory.Get(what.ToString());
                    if(entry == null) {
                        throw new InvalidOperationException("The entry not found.");
                    }
                }

                Console.Out.WriteLine(entry.ToReadableXmlString());
            }
            catch(Exception ex) {
                throw new JavaScriptException(ErrorType.Error, ex.Message, ex);
            }
        }
    }
}
