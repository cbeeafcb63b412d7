/*
 * Named script parameter holding one boolean; AcceptVisitor routes it to
 * Visit(BoolScriptParameter).
 */
using System.Runtime.Serialization;

namespace Flower.Services.Data
{
    [DataContract]
    public class BoolScriptParameter : ScriptParameter
    {
        [DataMember]
        public bool Value { get; set; }

        public override void AcceptVisitor(IScriptParameterVisitor visitor)
        {
            visitor.Visit(this);
        }
    }
}
