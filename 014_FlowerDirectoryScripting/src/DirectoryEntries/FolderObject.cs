/*
 * Wraps a Folder directory entry as a Jurassic script object, and registers a "Folder" constructor
 * so scripts can write new Folder() and get a wrapper around an empty entry.
 */
using Flower.Services.Data;
using Jurassic;
using Jurassic.Library;

namespace Flower.Directory.Scripting.DirectoryEntries
{

    public class FolderObject : DirectoryEntryObject
    {
        /// <summary>
        /// Used when an existing entry is mapped into script, for example by
        /// JsConvert.EntryToObject. The given entry becomes the wrapped _entry.
        /// </summary>
        public FolderObject(ObjectInstance prototype, Folder entry) : base(prototype, entry)
        {
            _entry = entry;
        }

        /// <summary>
        /// The base receives null here, and only afterwards is _entry set to a fresh Folder.
        /// Because of this, script-created folders always wrap a non-null entry.
        /// </summary>
        public FolderObject(ObjectInstance prototype) : base(prototype, null)
        {
            _entry = new Folder();
        }

        /// <summary>
        /// Exposed to scripts as getType(). It returns the numeric value of
        /// DirectoryEntryTypes.Folder.
        /// </summary>
        [JSFunction(Name = "getType")]
        public override int GetDirectoryEntryType()
        {
            return (int)DirectoryEntryTypes.Folder;
        }
    }

    public class FolderObjectConstructor : ClrFunction
    {
        public FolderObjectConstructor(ScriptEngine engine)
            : base(engine.Function.InstancePrototype, "Folder", engine.Object.InstancePrototype)
        {
        }

        /// <summary>
        /// Jurassic invokes this for new Folder(). When no prototype is passed, it falls back to
        /// the constructor's InstancePrototype.
        /// </summary>
        [JSConstructorFunction]
        public FolderObject Create(ObjectInstance prototype = null)
        {
            return new FolderObject(prototype ?? this.InstancePrototype);
        }
    }
}
