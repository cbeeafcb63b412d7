/*
 * Named script parameter holding one string; AcceptVisitor routes it to
 * Visit(StringScriptParameter).
 */
using System.Runtime.Serialization;

namespace Flower.Services.Data
{
    [DataContract]
    public class StringScriptParameter : ScriptParameter
    {
        [DataMember]
        public string Value { get; set; }

        public override void AcceptVisitor(IScriptParameterVisitor visitor)
        {
            visitor.Visit(this);
        }
    }
}
