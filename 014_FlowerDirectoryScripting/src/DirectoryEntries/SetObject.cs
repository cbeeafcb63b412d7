/*
 * Exposes a set directory entry to scripts through "messageType" and "capacity" properties. Both
 * are set from the entry at construction and copied back into it whenever Entry is read, before
 * base.Entry runs.
 */
using Jurassic;
using Jurassic.Library;
using System;
using System.Text;

namespace Flower.Directory.Scripting.DirectoryEntries
{
    public class SetObject : DirectoryEntryObject
    {
        #region Constructor

        public SetObject(ObjectInstance prototype, Flower.Services.Data.Set entry)
            : base(prototype, entry)
        {
            _entry = entry;
            if (entry != null)
            {
                // A null message type is stored as script null, which GetString maps back to null.
                this.Set("messageType", entry.MessageType);
                this.Set("capacity", entry.Capacity);
            }
        }

        public SetObject(ObjectInstance prototype) : this(prototype, null)
        {
            // Replaces the null entry passed on by the chained constructor, so the getter has a
            // Set to write into.
            _entry = new Flower.Services.Data.Set();
        }

        #endregion

        #region Entry

        public override Flower.Services.Data.DirectoryEntry Entry
        {
            get
            {
                var entry = (Flower.Services.Data.Set)_entry;

                entry.MessageType = this.GetString("messageType");
                // GetInt returns 0 if "capacity" is missing, truncates a fraction such as 3.7 to
                // 3, and throws PropertyMappingException if the property is script null.
                entry.Capacity = this.GetInt("capacity");

                return base.Entry;
            }
        }

        #endregion

        #region getType

        [JSFunction(Name = "getType")]
        public override int GetDirectoryEntryType()
        {
            return (int)Flower.Services.Data.DirectoryEntryTypes.Set;
        }

        #endregion
    }

    public class SetObjectConstructor : ClrFunction
    {
        #region Instance

        public SetObjectConstructor(ScriptEngine engine)
            : base(engine.Function.InstancePrototype, "Set", engine.Object.InstancePrototype)
        {
        }

        [JSConstructorFunction]
        public SetObject Create(ObjectInstance prototype = null)
        {
            return new SetObject(prototype ?? this.InstancePrototype);
        }

        #endregion
    }
}
