/*
 * Wraps a Message directory entry for scripts, exposing its Data as a script property named
 * "data". The constructor copies Data out to that property. The Entry getter reads it back through
 * GetBlob, so script changes reach the Message only when Entry is read. The "Message" constructor
 * creates a wrapper around an empty Message.
 */
using Flower.Services.Data;
using Jurassic;
using Jurassic.Library;

namespace Flower.Directory.Scripting.DirectoryEntries
{
    public class MessageObject : DirectoryEntryObject
    {
        public override DirectoryEntry Entry
        {
            get
            {
                ((Message)_entry).Data = this.GetBlob("data");
                return base.Entry;
            }
        }

        public MessageObject(ObjectInstance prototype, Message entry)
            : base(prototype, entry)
        {
            _entry = entry;
            // Skipped when the parameterless constructor chains here with null, so a fresh Message
            // gets no "data" property at construction.
            if (entry != null)
            {
                this.Set("data", entry.Data);
            }
        }

        /// <summary>
        /// Chaining passes null, so _entry is null until the next line assigns a new Message. The
        /// Entry getter relies on _entry being non-null.
        /// </summary>
        public MessageObject(ObjectInstance prototype)
            : this(prototype, null)
        {
            _entry = new Message();
        }

        [JSFunction(Name = "getType")]
        public override int GetDirectoryEntryType()
        {
            return (int)DirectoryEntryTypes.Message;
        }
    }

    public class MessageObjectConstructor : ClrFunction
    {
        public MessageObjectConstructor(ScriptEngine engine)
            : base(engine.Function.InstancePrototype, "Message", engine.Object.InstancePrototype)
        {
        }

        /// <summary>
        /// Jurassic invokes this for new Message(). When no prototype is passed, it uses the
        /// constructor's InstancePrototype.
        /// </summary>
        [JSConstructorFunction]
        public MessageObject Create(ObjectInstance prototype = null)
        {
            return new MessageObject(prototype ?? this.InstancePrototype);
        }
    }
}
