/*
 * Exposes a service container directory entry to scripts, mirroring its configuration blob as the
 * "configuration" property. The constructor sets the property from the entry, and the Entry getter
 * writes the property back before handing off to base.Entry, so the entry is current only after
 * Entry is read.
 */
using Jurassic;
using Jurassic.Library;
using System;

namespace Flower.Directory.Scripting.DirectoryEntries
{
    public class ServiceContainerObject : DirectoryEntryObject
    {
        #region Constructor

        public ServiceContainerObject(ObjectInstance prototype, Flower.Services.Data.ServiceContainer entry)
            : base(prototype, entry)
        {
            _entry = entry;
            if (entry != null)
            {
                this.Set("configuration", entry.Configuration);
            }
        }

        public ServiceContainerObject(ObjectInstance prototype) : this(prototype, null)
        {
            // The chained constructor skipped the property because the entry was null; this gives
            // the Entry getter a fresh ServiceContainer to write into.
            _entry = new Flower.Services.Data.ServiceContainer();
        }

        #endregion

        #region Entry

        public override Flower.Services.Data.DirectoryEntry Entry
        {
            get
            {
                ((Flower.Services.Data.ServiceContainer)_entry).Configuration = this.GetBlob("configuration");

                return base.Entry;
            }
        }

        #endregion

        #region getType

        [JSFunction(Name = "getType")]
        public override int GetDirectoryEntryType()
        {
            return (int)Flower.Services.Data.DirectoryEntryTypes.ServiceContainer;
        }

        #endregion
    }

    public class ServiceContainerObjectConstructor : ClrFunction
    {
        #region Instance

        public ServiceContainerObjectConstructor(ScriptEngine engine)
            : base(engine.Function.InstancePrototype, "ServiceContainer", engine.Object.InstancePrototype)
        {
        }

        [JSConstructorFunction]
        public ServiceContainerObject Create(ObjectInstance prototype = null)
        {
            // Runs for new ServiceContainer() in script; an explicit prototype argument takes
            // precedence over InstancePrototype.
            return new ServiceContainerObject(prototype ?? this.InstancePrototype);
        }

        #endregion
    }
}
