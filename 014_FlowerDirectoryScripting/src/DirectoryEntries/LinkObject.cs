/*
 * Wraps a Link directory entry for scripts, mirroring its Target as a script property named
 * "target". The constructor copies Target out to that property. Reading Entry copies the property
 * back, so edits a script makes to target reach the CLR Link only when Entry is read. The "Link"
 * constructor lets scripts create a wrapper around an empty Link.
 */
using Flower.Services.Data;
using Jurassic;
using Jurassic.Library;

namespace Flower.Directory.Scripting.DirectoryEntries
{
    public class LinkObject : DirectoryEntryObject
    {
        public override DirectoryEntry Entry
        {
            get
            {
                ((Link)_entry).Target = this.GetString("target");
                return base.Entry;
            }
        }

        public LinkObject(ObjectInstance prototype, Link entry)
            : base(prototype, entry)
        {
            _entry = entry;
            // This branch is skipped when the parameterless constructor chains here with null, so
            // a new Link starts without a "target" property being set.
            if (entry != null)
            {
                this.Set("target", entry.Target);
            }
        }

        /// <summary>
        /// The call chains through the other constructor with null, which leaves _entry null. The
        /// assignment below then replaces it with an empty Link, so the Entry getter's cast always
        /// has an object.
        /// </summary>
        public LinkObject(ObjectInstance prototype)
            : this(prototype, null)
        {
            _entry = new Link();
        }

        [JSFunction(Name = "getType")]
        public override int GetDirectoryEntryType()
        {
            return (int)DirectoryEntryTypes.Link;
        }
    }

    public class LinkObjectConstructor : ClrFunction
    {
        public LinkObjectConstructor(ScriptEngine engine)
            : base(engine.Function.InstancePrototype, "Link", engine.Object.InstancePrototype)
        {
        }

        /// <summary>
        /// Jurassic invokes this for new Link(). When no prototype is passed, it uses the
        /// constructor's InstancePrototype.
        /// </summary>
        [JSConstructorFunction]
        public LinkObject Create(ObjectInstance prototype = null)
        {
            return new LinkObject(prototype ?? this.InstancePrototype);
        }
    }
}
