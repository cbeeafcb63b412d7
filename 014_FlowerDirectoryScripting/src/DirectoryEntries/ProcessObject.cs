/*
 * Wraps a Process directory entry for scripts, mirroring its Workflow as a script property named
 * "workflow". The constructor copies Workflow outward. The Entry getter writes the script's
 * current "workflow" back into the Process before returning it. The "Process" constructor lets
 * scripts create a wrapper around an empty Process.
 */
using Flower.Services.Data;
using Jurassic;
using Jurassic.Library;

namespace Flower.Directory.Scripting.DirectoryEntries
{
    public class ProcessObject : DirectoryEntryObject
    {
        public override DirectoryEntry Entry
        {
            get
            {
                var entry = (Process)_entry;
                // Overwrites Workflow with whatever the script currently holds under "workflow".
                // Reading Entry is therefore the point where script changes take effect.
                entry.Workflow = this.GetString("workflow");
                return base.Entry;
            }
        }

        public ProcessObject(ObjectInstance prototype, Process entry)
            : base(prototype, entry)
        {
            _entry = entry;
            // False only when the parameterless constructor chains here with null. In that case no
            // "workflow" property is set initially.
            if (entry != null)
            {
                this.Set("workflow", entry.Workflow);
            }
        }

        /// <summary>
        /// Chaining with null leaves _entry null until the next line assigns an empty Process. That
        /// keeps the cast in the Entry getter valid.
        /// </summary>
        public ProcessObject(ObjectInstance prototype)
            : this(prototype, null)
        {
            _entry = new Process();
        }

        [JSFunction(Name = "getType")]
        public override int GetDirectoryEntryType()
        {
            return (int)DirectoryEntryTypes.Process;
        }
    }

    public class ProcessObjectConstructor : ClrFunction
    {
        public ProcessObjectConstructor(ScriptEngine engine)
            : base(engine.Function.InstancePrototype, "Process", engine.Object.InstancePrototype)
        {
        }

        /// <summary>
        /// Jurassic invokes this for new Process(). When no prototype is passed, it uses the
        /// constructor's InstancePrototype.
        /// </summary>
        [JSConstructorFunction]
        public ProcessObject Create(ObjectInstance prototype = null)
        {
            return new ProcessObject(prototype ?? this.InstancePrototype);
        }
    }
}
