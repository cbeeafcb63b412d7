/*
 * Exposes a processor directory entry to scripts, with its configuration blob as the
 * "configuration" property. The property is filled at construction and copied back into the entry
 * each time Entry is read, so script edits reach the entry only through that getter.
 */
using Jurassic;
using Jurassic.Library;
using System;

namespace Flower.Directory.Scripting.DirectoryEntries
{
    public class ProcessorObject : DirectoryEntryObject
    {
        #region Constructor

        public ProcessorObject(ObjectInstance prototype, Flower.Services.Data.Processor entry)
            : base(prototype, entry)
        {
            _entry = entry;
            if (entry != null)
            {
                this.Set("configuration", entry.Configuration);
            }
        }

        public ProcessorObject(ObjectInstance prototype) : this(prototype, null)
        {
            // Runs after the chained constructor saw a null entry, so an object made in script
            // still has an entry for Entry to fill.
            _entry = new Flower.Services.Data.Processor();
        }

        #endregion

        #region Entry

        public override Flower.Services.Data.DirectoryEntry Entry
        {
            // GetBlob gives null for a missing or script null property and throws
            // PropertyMappingException for anything but an XmlObject.
            get
            {
                ((Flower.Services.Data.Processor)_entry).Configuration = this.GetBlob("configuration");

                return base.Entry;
            }
        }

        #endregion

        #region getType

        [JSFunction(Name = "getType")]
        public override int GetDirectoryEntryType()
        {
            return (int)Flower.Services.Data.DirectoryEntryTypes.Processor;
        }

        #endregion
    }

    public class ProcessorObjectConstructor : ClrFunction
    {
        #region Instance

        public ProcessorObjectConstructor(ScriptEngine engine)
            : base(engine.Function.InstancePrototype, "Processor", engine.Object.InstancePrototype)
        {
        }

        [JSConstructorFunction]
        public ProcessorObject Create(ObjectInstance prototype = null)
        {
            return new ProcessorObject(prototype ?? this.InstancePrototype);
        }

        #endregion
    }
}
