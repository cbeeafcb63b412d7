/*
 * Script-callable functions that build XmlObject values: xml parses a string, while boolToXml,
 * intToXml, doubleToXml and stringToXml encode a typed value into a blob and wrap it. Each one
 * takes the blob format as an integer that is cast to BlobFormat, and gives the objects it creates
 * its own instance prototype.
 */
using System;
using Jurassic;
using Jurassic.Library;
using Flower.Services.Data;

namespace Flower.Directory.Scripting
{
    public class XmlObjectConstructor : ClrFunction
    {
        /// <summary>
        /// Registers the function under the script name "xml", with the object prototype as the
        /// prototype of its instances.
        /// </summary>
        public XmlObjectConstructor(ScriptEngine engine)
            : base(engine.Function.InstancePrototype, "xml", engine.Object.InstancePrototype)
        {
        }

        /// <summary>
        /// Runs when scripts call the function; the script passes the numeric BlobFormat value as
        /// the second argument.
        /// </summary>
        [JSCallFunction]
        public XmlObject Create(string xml, int format)
        {
            return new XmlObject(this.InstancePrototype, xml, (BlobFormat)format);
        }
    }

    public class BoolToXmlFunction : ClrFunction
    {
        public BoolToXmlFunction(ScriptEngine engine)
            : base(engine.Function.InstancePrototype, "boolToXml", engine.Object.InstancePrototype)
        {
        }

        [JSCallFunction]
        public XmlObject Create(bool value, int format)
        {
            // The encoded blob stays unparsed until a script reads the XML, so ToBlob can hand it
            // back unchanged.
            return new XmlObject(this.InstancePrototype, Util.BlobUtil.ToBlob(value, (BlobFormat)format));
        }
    }

    public class IntToXmlFunction : ClrFunction
    {
        public IntToXmlFunction(ScriptEngine engine)
            : base(engine.Function.InstancePrototype, "intToXml", engine.Object.InstancePrototype)
        {
        }

        [JSCallFunction]
        public XmlObject Create(int value, int format)
        {
            return new XmlObject(this.InstancePrototype, Util.BlobUtil.ToBlob(value, (BlobFormat)format));
        }
    }

    public class DoubleToXmlFunction : ClrFunction
    {
        public DoubleToXmlFunction(ScriptEngine engine)
            : base(engine.Function.InstancePrototype, "doubleToXml", engine.Object.InstancePrototype)
        {
        }

        [JSCallFunction]
        public XmlObject Create(double value, int format)
        {
            return new XmlObject(this.InstancePrototype, Util.BlobUtil.ToBlob(value, (BlobFormat)format));
        }
    }

    public class StringToXmlFunction : ClrFunction
    {
        public StringToXmlFunction(ScriptEngine engine)
            : base(engine.Function.InstancePrototype, "stringToXml", engine.Object.InstancePrototype)
        {
        }

        [JSCallFunction]
        public XmlObject Create(string value, int format)
        {
            return new XmlObject(this.InstancePrototype, Util.BlobUtil.ToBlob(value, (BlobFormat)format));
        }
    }
}
