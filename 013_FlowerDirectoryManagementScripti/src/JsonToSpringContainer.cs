/*
 * Converts a script object into an XML object-definition document and returns it to the script as
 * an XmlObject. Exec writes the root "objects" element and emits one "object" element for each
 * top-level property whose value is an object, using the property name as the id. WriteObject,
 * WriteConstructorArgs and WriteValue call each other recursively, so nested definitions, lists,
 * dictionaries, references and scalars become nested elements. Every element is written in the
 * same namespace constant, and the bytes come from BlobUtil.WriteBlob in the format the caller
 * chooses.
 */
using System;
using System.Globalization;
using System.IO;
using System.Xml;
using Flower.Directory.Scripting;
using Flower.Directory.Util;
using Flower.Services.Data;
using Jurassic;
using Jurassic.Library;

namespace Flower.Directory.Management.Scripting
{
    internal class JsonToSpringContainer: ClrFunction
    {
        /// <summary>
        /// Namespace applied to every element this class writes; attributes are written without a
        /// namespace.
        /// </summary>
        private const string XMLNS = "http://www.springframework.net";

        /// <summary>
        /// Registered in script under the name "__jsonToSpringContainer"; calling that function
        /// runs Exec.
        /// </summary>
        public JsonToSpringContainer(ScriptEngine engine) : base(engine.Function.InstancePrototype, "__jsonToSpringContainer", engine.Object.InstancePrototype)
        {}

        [JSCallFunction]
        public XmlObject Exec(ObjectInstance json, int format)
        {
            var blob = BlobUtil.WriteBlob((BlobFormat)format, (writer) => {
                writer.WriteStartDocument();
                writer.WriteStartElement("objects", XMLNS);
                foreach(var pair in json.Properties) {
                    // Top-level properties holding primitive values such as numbers or strings are
                    // skipped without error, because only object values can become definitions.
                    var value = pair.Value as ObjectInstance;
                    if(value != null) {
                        WriteObject(writer, pair.Key.ToString(), value);
                    }
                }
                writer.WriteEndElement();
                writer.WriteEndDocument();
            });

            return new XmlObject(Engine.Object.InstancePrototype, blob);
        }

        private void WriteAttribute(XmlWriter writer, ObjectInstance json, string jsonName, string xmlName)
        {
            // A missing property reads back as Undefined. Undefined and null write no attribute,
            // so optional settings simply do not appear in the output.
            var value = json[jsonName];
            if(value != null && !(value is Undefined)) {
                writer.WriteAttributeString(xmlName, value.ToString());
            }
        }

        /// <summary>
        /// id is null for inline definitions written from WriteValue, and those get no id
        /// attribute. Example: { $type: 'A', name: 'x' } becomes an object element with type="A"
        /// and a property element "name" holding a value element with x.
        /// </summary>
        private void WriteObject(XmlWriter writer, string id, ObjectInstance json)
        {
            writer.WriteStartElement("object", XMLNS);
            if(id != null) {
                writer.WriteAttributeString("id", id);
            }

            // Attributes must be written before any child element, so the four $-keys are handled
            // here first and then excluded from the property loop below.
            WriteAttribute(writer, json, "$type", "type");
            WriteAttribute(writer, json, "$factoryMethod", "factory-method");
            WriteAttribute(writer, json, "$factoryObject", "factory-object");
            WriteAttribute(writer, json, "$scope", "scope");

            foreach(var pair in json.Properties) {
                if(pair.Key.ToString() != "$type" && pair.Key.ToString() != "$factoryMethod" && pair.Key.ToString() != "$factoryObject" && pair.Key.ToString() != "$scope") {
                    // $constructor becomes constructor-arg elements: positional ones when it is an
                    // array, named ones when it is an object.
                    if(pair.Key.ToString() == "$constructor") {
                        var arrayArgs = pair.Value as ArrayInstance;
                        var objArgs = pair.Value as ObjectInstance;
                        // The array test comes first because an array also passes the
                        // ObjectInstance cast; swapping the order would turn arrays into args
                        // named by index.
                        if(arrayArgs != null) {
                            WriteConstructorArgs(writer, arrayArgs);
                        }
                        else if(objArgs != null) {
                            WriteConstructorArgs(writer, objArgs);
                        }
                        else {
                            throw new JavaScriptException(ErrorType.Error, "Value of $constructor attribute must be either an array or an object.");
                        }
                        // Skips the property element so $constructor is not also written as a
                        // property.
                        continue;
                    }
                    writer.WriteStartElement("property", XMLNS);
                    writer.WriteAttributeString("name", pair.Key.ToString());
                    WriteValue(writer, pair.Value);
                    writer.WriteEndElement();
                }
            }
            writer.WriteEndElement();
        }

        private void WriteConstructorArgs(XmlWriter writer, ArrayInstance args)
        {
            foreach(var arg in args.ElementValues) {
                writer.WriteStartElement("constructor-arg", XMLNS);
                WriteValue(writer, arg);
                writer.WriteEndElement();
            }
        }

        private void WriteConstructorArgs(XmlWriter writer, ObjectInstance args)
        {
            foreach(var pair in args.Properties) {
                writer.WriteStartElement("constructor-arg", XMLNS);
                writer.WriteAttributeString("name", pair.Key.ToString());
                WriteValue(writer, pair.Value);
                writer.WriteEndElement();
            }
        }

        /// <summary>
        /// Chooses the element by the value's shape: null, $ref object, $type object, other object,
        /// array, or scalar.
        /// </summary>
        private void WriteValue(XmlWriter writer, object value)
        {
            if(value is Null) {
                writer.WriteStartElement("null", XMLNS);
                writer.WriteEndElement();
                return;
            }

            var obj = value as ObjectInstance;
            // Arrays also cast to ObjectInstance, so arr is needed to keep them out of the object
            // branch.
            var arr = value as ArrayInstance;

            if(obj != null && arr == null) {
                var refValue = obj["$ref"];
                var typeValue = obj["$type"];
                // $ref wins when an object has both $ref and $type.
                if(refValue != null && !(refValue is Undefined)) {
                    writer.WriteStartElement("ref", XMLNS);
                    writer.WriteAttributeString("object", refValue.ToString());
                    writer.WriteEndElement();
                    return;
                }

                if(typeValue != null && !(typeValue is Undefined)) {
                    WriteObject(writer, null, obj);
                    return;
                }

                // A plain object with neither marker becomes a dictionary with one entry per
                // property, each value written recursively.
                writer.WriteStartElement("dictionary", XMLNS);

                foreach(var pair in obj.Properties) {
                    writer.WriteStartElement("entry", XMLNS);
                    writer.WriteAttributeString("key", pair.Key.ToString());
                    WriteValue(writer, pair.Value);
                    writer.WriteEndElement();
                }

                writer.WriteEndElement();
                return;
            }

            if(arr != null) {
                writer.WriteStartElement("list", XMLNS);
                foreach(var item in arr.ElementValues) {
                    WriteValue(writer, item);
                }
                writer.WriteEndElement();
                return;
            }

            writer.WriteStartElement("value", XMLNS);
            // Booleans are lower-cased so true is written as "true", not "True"; other values use
            // the invariant culture so 1.5 is never written as "1,5".
            writer.WriteCData(value is bool ? value.ToString().ToLower(): Convert.ToString(value, CultureInfo.InvariantCulture));
            writer.WriteEndElement();
        }
    }
}
