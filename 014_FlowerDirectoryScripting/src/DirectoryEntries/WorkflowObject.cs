/*
 * Exposes a workflow directory entry to scripts through "definitionType" and the string array
 * "preferredProcessors". Both are copied from the entry at construction and back into it on each
 * read of Entry, ahead of base.Entry.
 */
using Jurassic;
using Jurassic.Library;
using System;
using System.Text;

namespace Flower.Directory.Scripting.DirectoryEntries
{
    public class WorkflowObject : DirectoryEntryObject
    {
        #region Constructor

        public WorkflowObject(ObjectInstance prototype, Flower.Services.Data.Workflow entry)
            : base(prototype, entry)
        {
            _entry = entry;
            if (entry != null)
            {
                this.Set("definitionType", entry.DefinitionType);
                // The list is copied into a new script array, so changes made to it in script
                // reach the entry only when Entry is read.
                this.Set("preferredProcessors", entry.PreferredProcessors);
            }
        }

        public WorkflowObject(ObjectInstance prototype) : this(prototype, null)
        {
            // Gives the getter a Workflow to fill when the chained constructor received no entry.
            _entry = new Flower.Services.Data.Workflow();
        }

        #endregion

        #region Entry

        public override Flower.Services.Data.DirectoryEntry Entry
        {
            get
            {
                var entry = (Flower.Services.Data.Workflow)_entry;

                entry.DefinitionType = this.GetString("definitionType");
                // GetStrings returns null for a missing or null property, and throws if the value
                // or any element is not a string, string object or script null.
                entry.PreferredProcessors = this.GetStrings("preferredProcessors");

                return base.Entry;
            }
        }

        #endregion

        #region getType

        [JSFunction(Name = "getType")]
        public override int GetDirectoryEntryType()
        {
            return (int)Flower.Services.Data.DirectoryEntryTypes.Workflow;
        }

        #endregion
    }

    public class WorkflowObjectConstructor : ClrFunction
    {
        #region Instance

        public WorkflowObjectConstructor(ScriptEngine engine)
            : base(engine.Function.InstancePrototype, "Workflow", engine.Object.InstancePrototype)
        {
        }

        [JSConstructorFunction]
        public WorkflowObject Create(ObjectInstance prototype = null)
        {
            return new WorkflowObject(prototype ?? this.InstancePrototype);
        }

        #endregion
    }
}
