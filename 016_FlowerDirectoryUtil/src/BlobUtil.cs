using Flower.Services.Data;
using System;
using System.IO;
using System.IO.Compression;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Xml;

namespace Flower.Directory.Util
{
    /// <summary>
    /// Provides my serialization extensions.
    /// </summary>
    public static class BlobUtil
    {
        /// <summary>
        /// Default capacity of an in-memory stream we serialize everything into.
        /// </summary>
        private const int INITIAL_CAPACITY = 256;

        private static XmlWriter CreateWriter(BlobFormat format, Stream stream)
        {
            switch (format)
            {
                case BlobFormat.TextXml:
                    // Text XML is written as UTF-8, and the final true lets the writer close the
                    // memory stream so the caller can still read it with ToArray.
                    return XmlDictionaryWriter.CreateTextWriter(stream, Encoding.UTF8, true);
                case BlobFormat.BinXml:
                    // The binary writer is given no dictionary and no session, so every name is
                    // stored in full and the reader needs no shared dictionary.
                    return XmlDictionaryWriter.CreateBinaryWriter(stream, null, null, true);
                case BlobFormat.GZipXml:
                    // The GZip stream is closed by the writer and closes the memory stream too,
                    // which is needed because the gzip footer is written only on close.
                    return XmlDictionaryWriter.CreateTextWriter(new GZipStream(stream, CompressionMode.Compress, false), Encoding.UTF8, true);
                case BlobFormat.Json:
                    return JsonReaderWriterFactory.CreateJsonWriter(stream, Encoding.UTF8, true);
                default:
                    throw new ArgumentException(string.Format("Unknown BLOB format {0}", format), "format");
            }
        }

        private static XmlReader CreateReader(BlobFormat format, Stream stream)
        {
            switch (format)
            {
                case BlobFormat.TextXml:
                    // Max quotas lift the default size and depth limits, so a large stored object
                    // can be read in full.
                    return XmlDictionaryReader.CreateTextReader(stream, XmlDictionaryReaderQuotas.Max);
                case BlobFormat.BinXml:
                    return XmlDictionaryReader.CreateBinaryReader(stream, XmlDictionaryReaderQuotas.Max);
                case BlobFormat.GZipXml:
                    // The empty close callback is there only to fill the overload that takes an
                    // encoding and quotas together.
                    return XmlDictionaryReader.CreateTextReader(new GZipStream(stream, CompressionMode.Decompress), Encoding.UTF8, XmlDictionaryReaderQuotas.Max, r => { });
                case BlobFormat.Json:
                    return JsonReaderWriterFactory.CreateJsonReader(stream, XmlDictionaryReaderQuotas.Max);
                default:
                    throw new ArgumentException(string.Format("Unknown BLOB format {0}", format), "format");
            }
        }

        /// <summary>
        /// JSON blobs take the JSON data contract serializer; the others the XML one.
        /// </summary>
        private static XmlObjectSerializer CreateSerializer(BlobFormat format, Type type)
        {
            return format == BlobFormat.Json ? (XmlObjectSerializer)new DataContractJsonSerializer(type) : new DataContractSerializer(type);
        }

        /// <summary>
        /// Uses an XML writer to produce a BLOB.
        /// </summary>
        /// <param name="format">Format of the resulting BLOB.</param>
        /// <param name="write">Pass a method that invokes XmlWriter.Write...() to serialize any object or data.</param>
        /// <returns></returns>
        public static Blob WriteBlob(BlobFormat format, Action<XmlWriter> write)
        {
            // ToArray still works after the writer closes this stream, so it is read only after
            // the using block ends.
            MemoryStream stream = new MemoryStream(INITIAL_CAPACITY);
            using (XmlWriter writer = CreateWriter(format, stream))
            {
                write(writer);
                // Flush pushes buffered XML into the stream before dispose; for compressed output
                // the gzip footer is still written only by dispose.
                writer.Flush();
            }
            return new Blob { Format = format, Data = stream.ToArray() };
        }

        /// <summary>
        /// Uses an XML reader to read a BLOB.
        /// </summary>
        /// <typeparam name="T">A type of return value.</typeparam>
        /// <param name="blob">BLOB.</param>
        /// <param name="read">Pass a method to invoke XmlReader.Read...() to deserialize any object or data from the BLOB.</param>
        /// <returns></returns>
        public static T ReadBlob<T>(Blob blob, Func<XmlReader, T> read)
        {
            using (XmlReader reader = CreateReader(blob.Format, new MemoryStream(blob.Data)))
            {
                return read(reader);
            }
        }

        /// <summary>
        /// Uses an XML reader to read a BLOB.
        /// </summary>
        /// <param name="blob">BLOB.</param>
        /// <param name="read">Pass a method to invoke XmlReader.Read...() to deserialize any object or data from the BLOB.</param>
        public static void ReadBlob(Blob blob, Action<XmlReader> read)
        {
            using (XmlReader reader = CreateReader(blob.Format, new MemoryStream(blob.Data)))
            {
                read(reader);
            }
        }

        /* API for single object serialization */

        /// <summary>
        /// Serializes an object to a BLOB.
        /// </summary>
        /// <typeparam name="T">A type of source (an object to be serialized).</typeparam>
        /// <param name="obj">Source (an object to be serialized).</param>
        /// <param name="format">Format of the resulting BLOB.</param>
        /// <param name="useRealType">If set, a real type of the source object will be used for serialization.</param>
        /// <returns></returns>
        public static Blob ToBlob<T>(this T obj, BlobFormat format, bool useRealType = false)
        {
            // With useRealType, a derived object is written under its own contract, so it must be
            // read back with that same type and not with T.
            return WriteBlob(format, writer => CreateSerializer(format, useRealType ? obj.GetType() : typeof(T)).WriteObject(writer, obj));
        }

        /// <summary>
        /// The output is indented for people to read and is not a stored blob.
        /// </summary>
        public static string ToReadableXmlString<T>(this T obj)
        {
            StringBuilder xmlBuilder = new StringBuilder();
            using (XmlWriter serializationWriter = XmlWriter.Create(
                    new StringWriter(xmlBuilder),
                    new XmlWriterSettings()
                    {
                        Encoding = Encoding.UTF8,
                        Indent = true
                    }
                ))
            {
                new DataContractSerializer(typeof(T)).WriteObject(serializationWriter, obj);
                serializationWriter.Flush();
            }
            return xmlBuilder.ToString();
        }

        public static void WriteAsReadableXml<T>(this T obj, Stream stream)
        {
            using (XmlWriter serializationWriter = XmlWriter.Create(
                    stream,
                    new XmlWriterSettings()
                    {
                        Encoding = Encoding.UTF8,
                        Indent = true,
                        CloseOutput = false
                    }
                ))
            {
                new DataContractSerializer(typeof(T)).WriteObject(serializationWriter, obj);
                serializationWriter.Flush();
            }
        }

        /// <summary>
        /// The blob is loaded into a DOM in any of its formats and written out again as indented
        /// UTF-8 text; the caller's stream stays open.
        /// </summary>
        public static void WriteAsReadableXml(this Blob blob, Stream stream)
        {
            XmlDocument dom = new XmlDocument();
            using (XmlReader reader = CreateReader(blob.Format, new MemoryStream(blob.Data)))
            {
                dom.Load(reader);
            }
            using (XmlWriter writer = XmlWriter.Create(
                    stream,
                    new XmlWriterSettings()
                    {
                        Encoding = Encoding.UTF8,
                        Indent = true,
                        CloseOutput = false
                    }
                ))
            {
                dom.WriteTo(writer);
                writer.Flush();
            }
        }

        /// <summary>
        /// Clones an object.
        /// </summary>
        /// <typeparam name="T">Any serializable type.</typeparam>
        public static T Clone<T>(this T obj)
        {
            return ToBlob(obj, BlobFormat.BinXml).To<T>();
        }

        /// <summary>
        /// Deserializes an object from a BLOB.
        /// </summary>
        /// <typeparam name="T">Type of deserialized object.</typeparam>
        /// <param name="blob">BLOB.</param>
        /// <returns></returns>
        public static T To<T>(this Blob blob)
        {
            return ReadBlob(blob, reader => (T)CreateSerializer(blob.Format, typeof(T)).ReadObject(reader));
        }

        /// <summary>
        /// This form is for types only known at run time, for example blobs written with
        /// useRealType.
        /// </summary>
        public static object To(this Blob blob, Type type)
        {
            return ReadBlob(blob, reader => CreateSerializer(blob.Format, type).ReadObject(reader));
        }
    }
}
