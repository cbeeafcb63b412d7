/*
 * Exposes a state directory entry to scripts, with its data blob as the "data" property. The
 * property is filled from the entry at construction and written back through GetBlob on every read
 * of Entry, so script changes land in the entry only then.
 */
using Jurassic;
using Jurassic.Library;
using System;

namespace Flower.Directory.Scripting.DirectoryEntries
{
    public class StateObject : DirectoryEntryObject
    {
        #region Constructor

        public StateObject(ObjectInstance prototype, Flower.Services.Data.State entry)
            : base(prototype, entry)
        {
            _entry = entry;
            if (entry != null)
            {
                // A null blob becomes script null; otherwise the property holds an XmlObject built
                // on the object prototype.
                this.Set("data", entry.Data);
            }
        }

        public StateObject(ObjectInstance prototype) : this(prototype, null)
        {
            _entry = new Flower.Services.Data.State();
        }

        #endregion

        #region Entry

        public override Flower.Services.Data.DirectoryEntry Entry
        {
            get
            {
                ((Flower.Services.Data.State)_entry).Data = this.GetBlob("data");

                return base.Entry;
            }
        }

        #endregion

        #region getType

        [JSFunction(Name = "getType")]
        public override int GetDirectoryEntryType()
        {
            return (int)Flower.Services.Data.DirectoryEntryTypes.State;
        }

        #endregion
    }

    public class StateObjectConstructor : ClrFunction
    {
        #region Instance

        /// <summary>
        /// Registers the script constructor named "State", whose instances get
        /// engine.Object.InstancePrototype as their prototype.
        /// </summary>
        public StateObjectConstructor(ScriptEngine engine)
            : base(engine.Function.InstancePrototype, "State", engine.Object.InstancePrototype)
        {
        }

        [JSConstructorFunction]
        public StateObject Create(ObjectInstance prototype = null)
        {
            return new StateObject(prototype ?? this.InstancePrototype);
        }

        #endregion
    }
}
