/*
 * Named script parameter holding a list of booleans; its contract sets no namespace, so the
 * serializer's default applies.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Flower.Services.Data
{
    [DataContract]
    public class BoolArrayScriptParameter : ScriptParameter
    {
        [DataMember]
        public IList<bool> Value { get; set; }

        public override void AcceptVisitor(IScriptParameterVisitor visitor)
        {
            visitor.Visit(this);
        }
    }
}
