/*
 * Wraps an XML node as a Jurassic script object so scripts can query and edit it through xpath,
 * children, attribute, text and insertion functions. The node is built lazily from an XML string,
 * from a blob that is read on first access, or from an existing node. Nodes returned by xpath and
 * children are wrapped in new XmlObject instances that keep the same format and stay part of the
 * same owning document, so edits made through them change the parent tree. ToBlob returns the
 * original blob untouched while the XML has never been loaded, and otherwise serializes the
 * current node in the stored format. The asBool, asInt, asDouble and asString functions decode the
 * content when called with no argument, and replace it with a freshly encoded value when given one
 * of the types they accept.
 */
using Flower.Services.Data;
using Flower.Directory.Util;
using Jurassic;
using Jurassic.Library;
using System;
using System.IO;
using System.Xml;
using System.Linq;

namespace Flower.Directory.Scripting
{
    public class XmlObject : ObjectInstance
    {
        /// <summary>
        /// Holds the source blob until the lazy XML reads it; while it is still set, ToBlob returns
        /// it directly.
        /// </summary>
        private Blob _blob;
        /// <summary>
        /// Lazy so that parsing happens only when a script touches the content; the as* setters
        /// replace this with a new Lazy.
        /// </summary>
        private Lazy<XmlNode> _xml;
        public XmlNode Xml
        {
            get
            {
                return _xml.Value;
            }
        }
        /// <summary>
        /// Format used when ToBlob serializes, and passed on to wrappers of child nodes.
        /// </summary>
        private readonly BlobFormat _format;

        public XmlObject(ObjectInstance prototype, string xml, BlobFormat format)
            : base(prototype)
        {
            this.PopulateFunctions();
            _format = format;

            _xml = new Lazy<XmlNode>(() =>
            {
                // A null XmlResolver stops the parse from resolving external DTDs or entities.
                var xmlDoc = new XmlDocument { XmlResolver = null };
                xmlDoc.LoadXml(xml);
                return xmlDoc;
            });
        }

        public XmlObject(ObjectInstance prototype, Blob blob)
            : base(prototype)
        {
            this.PopulateFunctions();
            _format = blob.Format;
            _blob = blob;
            _xml = new Lazy<XmlNode>(() =>
            {
                var xmlDoc = new XmlDocument();
                BlobUtil.ReadBlob(_blob, xmlDoc.Load);
                // Cleared after parsing so that ToBlob writes the current, possibly edited, XML
                // rather than the original bytes.
                _blob = null;
                return xmlDoc;
            });
        }

        public XmlObject(ObjectInstance prototype, XmlNode xml, BlobFormat format)
            : base(prototype)
        {
            this.PopulateFunctions();
            _format = format;

            // Wraps an existing node, such as one found by xpath or children, so edits go into
            // that node's owning tree.
            _xml = new Lazy<XmlNode>(() => xml);
        }

        public Blob ToBlob()
        {
            // An unparsed blob is returned as-is, skipping a parse and write round trip.
            if (_blob != null) return _blob;
            return BlobUtil.WriteBlob(_format, writer => Xml.WriteTo(writer));
        }

        [JSFunction(Name = "xpath")]
        public ArrayInstance XPath(string xpath)
        {
            var array = this.Engine.Array.Construct();
            var xmlDoc = this.XmlDocument;
            // Nodes with no owning document give an empty array.
            if (xmlDoc == null) return array;

            var nsmgr = new XmlNamespaceManager(xmlDoc.NameTable);
            // Namespace prefixes come from the script global "$xmlns": each property name is a
            // prefix and its value is the URI, and null or undefined entries are skipped. For
            // example, $xmlns = { a: "urn:x" } lets a path use "a:item".
            var xmlns = this.Engine.GetGlobalValue("$xmlns") as ObjectInstance;
            if (xmlns != null)
                foreach (var ns in
                    from property in xmlns.Properties
                    let value = property.Value
                    where value != null && !(value is Null) && !(value is Undefined)
                    select property)
                    nsmgr.AddNamespace(ns.Key.ToString(), ns.Value.ToString());
            // The query runs on the wrapped node, so relative paths start from this node rather
            // than from the document root.
            var nodes = Xml.SelectNodes(xpath, nsmgr);
            if (nodes != null)
                foreach (XmlNode node in nodes)
                    array.Push(new XmlObject(this.Engine.Object.InstancePrototype, node, _format));
            return array;
        }

        [JSFunction(Name = "children")]
        public ArrayInstance Children()
        {
            var array = this.Engine.Array.Construct();
            foreach (XmlNode node in Xml.ChildNodes)
                array.Push(new XmlObject(this.Engine.Object.InstancePrototype, node, _format));
            return array;
        }

        [JSFunction(Name = "childrenCount")]
        public int ChildrenCount()
        {
            return Xml.ChildNodes.Count;
        }

        /// <summary>
        /// Works as getter and setter. With a value it sets or creates the attribute and returns
        /// this for chaining. With no value it returns the attribute text, or undefined when the
        /// attribute is absent. A node with no attribute collection, such as a document, gives
        /// undefined in both cases.
        /// </summary>
        [JSFunction(Name = "attr")]
        public object Attr(string name, object value)
        {
            if (Xml.Attributes != null)
            {
                XmlAttribute attr = Xml.Attributes[name];
                if (value != null && !(value is Undefined) && !(value is Null))
                {
                    if (attr == null)
                    {
                        var xmlDoc = this.XmlDocument;
                        if (xmlDoc == null) return this;
                        // A new attribute has to be created by the owning document before it can
                        // be appended to this node.
                        attr = xmlDoc.CreateAttribute(name);
                        attr.Value = value.ToString();
                        Xml.Attributes.Append(attr);
                    }
                    else
                        attr.Value = value.ToString();
                    return this;
                }
                if (attr != null) return attr.Value;
            }
            return Undefined.Value;
        }

        [JSFunction(Name = "innerText")]
        public object InnerText(object text)
        {
            // Any argument other than undefined replaces the node's content with its string form,
            // which also drops child elements; with no argument the current text is returned.
            if (text != null && !(text is Undefined))
            {
                Xml.InnerText = text.ToString();
                return this;
            }
            return Xml.InnerText;
        }

        [JSFunction(Name = "append")]
        public XmlObject Append(object node)
        {
            var xmlObject = node as XmlObject;
            if (xmlObject == null) return this;
            var xmlDoc = this.XmlDocument;
            if (xmlDoc == null) return this;
            // A whole document cannot be imported, so its root element is used instead, and a
            // document with no root imports nothing. ImportNode makes a deep copy, so the source
            // object is left unchanged.
            var importing = xmlObject.Xml is XmlDocument
                ? ((XmlDocument)xmlObject.Xml).DocumentElement
                : xmlObject.Xml;
            if (importing != null)
                Xml.AppendChild(xmlDoc.ImportNode(importing, true));
            return this;
        }

        [JSFunction(Name = "prepend")]
        public XmlObject Prepend(object node)
        {
            // Same as append, except that the copy is placed first among this node's children.
            var xmlObject = node as XmlObject;
            if (xmlObject == null) return this;
            var xmlDoc = this.XmlDocument;
            if (xmlDoc == null) return this;
            var importing = xmlObject.Xml is XmlDocument
                ? ((XmlDocument)xmlObject.Xml).DocumentElement
                : xmlObject.Xml;
            if (importing != null)
                Xml.PrependChild(xmlDoc.ImportNode(importing, true));
            return this;
        }

        [JSFunction(Name = "insertBefore")]
        public XmlObject InsertBefore(object node, object refNode)
        {
            var xmlObject = node as XmlObject;
            var refXmlObject = refNode as XmlObject;
            // Both arguments must be XmlObject wrappers, or nothing happens; XmlNode.InsertBefore
            // throws if the reference node is not a child of this node.
            if (xmlObject == null || refXmlObject == null) return this;
            var xmlDoc = this.XmlDocument;
            if (xmlDoc == null) return this;
            var importing = xmlObject.Xml is XmlDocument
                ? ((XmlDocument)xmlObject.Xml).DocumentElement
                : xmlObject.Xml;
            if (importing != null)
                Xml.InsertBefore(xmlDoc.ImportNode(importing, true), refXmlObject.Xml);
            return this;
        }

        [JSFunction(Name = "insertAfter")]
        public XmlObject InsertAfter(object node, object refNode)
        {
            var xmlObject = node as XmlObject;
            var refXmlObject = refNode as XmlObject;
            // Mirrors insertBefore, except that the copy goes right after the reference node.
            if (xmlObject == null || refXmlObject == null) return this;
            var xmlDoc = this.XmlDocument;
            if (xmlDoc == null) return this;
            var importing = xmlObject.Xml is XmlDocument
                ? ((XmlDocument)xmlObject.Xml).DocumentElement
                : xmlObject.Xml;
            if (importing != null)
                Xml.InsertAfter(xmlDoc.ImportNode(importing, true), refXmlObject.Xml);
            return this;
        }

        /// <summary>
        /// Returns the document that owns this node, or the node itself when it is a document;
        /// nodes with no owner give null.
        /// </summary>
        private XmlDocument XmlDocument
        {
            get
            {
                var xmlDoc = Xml as XmlDocument;
                if (xmlDoc == null)
                {
                    if (Xml.OwnerDocument == null) return null;
                    xmlDoc = Xml.OwnerDocument;
                }
                return xmlDoc;
            }
        }

        [JSFunction(Name = "remove")]
        public XmlObject Remove()
        {
            // Root or detached nodes have no parent to remove them from.
            if (Xml.ParentNode == null)
                throw new InvalidOperationException("The node is root.");
            Xml.ParentNode.RemoveChild(Xml);
            return this;
        }


        /// <summary>
        /// With no argument, decodes the current content as a bool. A bool argument replaces the
        /// content with that value and returns this; any other argument leaves the content
        /// unchanged.
        /// </summary>
        [JSFunction(Name = "asBool")]
        public object AsBool(object value)
        {
            if (value == null || value is Null || value is Undefined)
                return BlobUtil.To<bool>(ToBlob());

            if (value is bool)
            {
                // Clearing the blob makes ToBlob serialize the new value rather than the old
                // bytes.
                _blob = null;
                _xml = new Lazy<XmlNode>(() =>
                {
                    var xmlDoc = new XmlDocument();
                    // The new value is always encoded as text XML for parsing, while _format still
                    // controls how ToBlob writes it later.
                    BlobUtil.ReadBlob(BlobUtil.ToBlob((bool)value, BlobFormat.TextXml), xmlDoc.Load);
                    return xmlDoc;
                });
            }

            return this;
        }

        /// <summary>
        /// Accepts an int, uint or double argument as the new value; a double is truncated toward
        /// zero, so 3.9 becomes 3 and -3.9 becomes -3.
        /// </summary>
        [JSFunction(Name = "asInt")]
        public object AsInt(object value)
        {
            if (value == null || value is Null || value is Undefined)
                return BlobUtil.To<int>(ToBlob());

            if (value is int)
            {
                _blob = null;
                _xml = new Lazy<XmlNode>(() =>
                {
                    var xmlDoc = new XmlDocument();
                    BlobUtil.ReadBlob(BlobUtil.ToBlob((int)value, BlobFormat.TextXml), xmlDoc.Load);
                    return xmlDoc;
                });
            }
            else if (value is uint)
            {
                _blob = null;
                _xml = new Lazy<XmlNode>(() =>
                {
                    var xmlDoc = new XmlDocument();
                    BlobUtil.ReadBlob(BlobUtil.ToBlob((int)(uint)value, BlobFormat.TextXml), xmlDoc.Load);
                    return xmlDoc;
                });
            }
            else if (value is double)
            {
                _blob = null;
                _xml = new Lazy<XmlNode>(() =>
                {
                    var xmlDoc = new XmlDocument();
                    BlobUtil.ReadBlob(BlobUtil.ToBlob((int)(double)value, BlobFormat.TextXml), xmlDoc.Load);
                    return xmlDoc;
                });
            }

            return this;
        }

        /// <summary>
        /// Accepts an int, uint or double argument; each is widened to double before it is encoded.
        /// </summary>
        [JSFunction(Name = "asDouble")]
        public object AsDouble(object value)
        {
            if (value == null || value is Null || value is Undefined)
                return BlobUtil.To<double>(ToBlob());

            if (value is int)
            {
                _blob = null;
                _xml = new Lazy<XmlNode>(() =>
                {
                    var xmlDoc = new XmlDocument();
                    BlobUtil.ReadBlob(BlobUtil.ToBlob((double)(int)value, BlobFormat.TextXml), xmlDoc.Load);
                    return xmlDoc;
                });
            }
            else if (value is uint)
            {
                _blob = null;
                _xml = new Lazy<XmlNode>(() =>
                {
                    var xmlDoc = new XmlDocument();
                    BlobUtil.ReadBlob(BlobUtil.ToBlob((double)(uint)value, BlobFormat.TextXml), xmlDoc.Load);
                    return xmlDoc;
                });
            }
            else if (value is double)
            {
                _blob = null;
                _xml = new Lazy<XmlNode>(() =>
                {
                    var xmlDoc = new XmlDocument();
                    BlobUtil.ReadBlob(BlobUtil.ToBlob((double)value, BlobFormat.TextXml), xmlDoc.Load);
                    return xmlDoc;
                });
            }

            return this;
        }

        /// <summary>
        /// With no argument, decodes the content as a string; a string argument replaces the
        /// content, and other types are ignored.
        /// </summary>
        [JSFunction(Name = "asString")]
        public object AsString(object value)
        {
            if (value == null || value is Null || value is Undefined)
                return BlobUtil.To<string>(ToBlob());

            if (value is string)
            {
                _blob = null;
                _xml = new Lazy<XmlNode>(() =>
                {
                    var xmlDoc = new XmlDocument();
                    BlobUtil.ReadBlob(BlobUtil.ToBlob((string)value, BlobFormat.TextXml), xmlDoc.Load);
                    return xmlDoc;
                });
            }

            return this;
        }
    }
}
