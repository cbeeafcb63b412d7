/*
 * Named script parameter holding a list of doubles; its contract sets no namespace, so the
 * serializer's default applies.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Flower.Services.Data
{
    [DataContract]
    public class DoubleArrayScriptParameter : ScriptParameter
    {
        [DataMember]
        public IList<double> Value { get; set; }

        public override void AcceptVisitor(IScriptParameterVisitor visitor)
        {
            visitor.Visit(this);
        }
    }
}
