/*
 * Wraps an Assembly directory entry as a Jurassic script object, and registers an "Assembly"
 * constructor so scripts can write new Assembly() and get a wrapper around an empty entry.
 */
using Flower.Services.Data;
using Jurassic;
using Jurassic.Library;

namespace Flower.Directory.Scripting.DirectoryEntries
{

    public class AssemblyObject : DirectoryEntryObject
    {
        /// <summary>
        /// Used when an existing entry is mapped into script, for example by
        /// JsConvert.EntryToObject. The given entry becomes the wrapped _entry.
        /// </summary>
        public AssemblyObject(ObjectInstance prototype, Assembly entry) : base(prototype, entry)
        {
            _entry = entry;
        }

        /// <summary>
        /// The base receives null here, and only afterwards is _entry set to a fresh Assembly.
        /// Because of this, script-created objects always wrap a non-null entry.
        /// </summary>
        public AssemblyObject(ObjectInstance prototype) : base(prototype, null){
            _entry = new Assembly();
        }

        /// <summary>
        /// Exposed to scripts as getType(). It returns the numeric value of
        /// DirectoryEntryTypes.Assembly so scripts can tell wrapper kinds apart.
        /// </summary>
        [JSFunction(Name = "getType")]
        public override int GetDirectoryEntryType(){
            return (int)DirectoryEntryTypes.Assembly;
        }
    }

    public class AssemblyObjectConstructor : ClrFunction
    {
        public AssemblyObjectConstructor(ScriptEngine engine)
            : base(engine.Function.InstancePrototype, "Assembly", engine.Object.InstancePrototype)
        {
        }

        /// <summary>
        /// Jurassic invokes this for new Assembly(). When no prototype is passed, it uses the
        /// constructor's own InstancePrototype.
        /// </summary>
        [JSConstructorFunction]
        public AssemblyObject Create(ObjectInstance prototype = null)
        {
            return new AssemblyObject(prototype ?? this.InstancePrototype);
        }
    }
}
