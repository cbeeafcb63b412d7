/*
 * Writes script values to a TextWriter in a readable form. Print handles the top level: arrays
 * element by element, directory entries as a three-line summary, XmlObjects as indented XML, other
 * objects as an indented brace block, and anything else through TextWriter.Write. Undefined prints
 * nothing. PrintObject, PrintArray and PrintObjectValue recurse, and each level of depth adds two
 * spaces of indentation.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using Flower.Directory.Scripting;
using Flower.Services.Data;
using Jurassic.Library;

namespace Flower.Directory.Management.Scripting
{
    public static class Printer
    {
        /// <summary>
        /// Two-letter codes keyed by the entry's runtime class name, used for entries that are not
        /// DirectoryEntryInfo. A class missing from this map makes the lookup throw
        /// KeyNotFoundException.
        /// </summary>
        private static readonly Dictionary<string, string> DirEntryTypeNamesMap = new Dictionary<string, string>() {
            {"Assembly", "AS"},
            {"Folder", "FD"},
            {"Link", "LN"},
            {"Message", "MS"},
            {"Process", "PS"},
            {"Processor", "PR"},
            {"Role", "RL"},
            {"ServiceContainer", "SC"},
            {"Set", "SE"},
            {"State", "ST"},
            {"Workflow", "WF"},
        };

        /// <summary>
        /// The same codes keyed by the Type value of a DirectoryEntryInfo. Keep both maps in step
        /// so one kind of entry always prints the same code.
        /// </summary>
        private static readonly Dictionary<DirectoryEntryTypes, string> DirEntryTypesMap = new Dictionary<DirectoryEntryTypes, string>() {
            {DirectoryEntryTypes.Assembly, "AS"},
            {DirectoryEntryTypes.Folder, "FD"},
            {DirectoryEntryTypes.Link, "LN"},
            {DirectoryEntryTypes.Message, "MS"},
            {DirectoryEntryTypes.Process, "PS"},
            {DirectoryEntryTypes.Processor, "PR"},
            {DirectoryEntryTypes.Role, "RL"},
            {DirectoryEntryTypes.ServiceContainer, "SC"},
            {DirectoryEntryTypes.Set, "SE"},
            {DirectoryEntryTypes.State, "ST"},
            {DirectoryEntryTypes.Workflow, "WF"},
        };

        /// <summary>
        /// With newLine true, each array element ends its own line. With false, elements share one
        /// line joined by ", ", so [1,2,3] prints "1, 2, 3".
        /// </summary>
        public static void Print(TextWriter writer, object obj, bool newLine)
        {
            // Undefined prints nothing but still gets a line break when newLine is set.
            if(!(obj is Jurassic.Undefined)) {
                if(obj is ArrayInstance) {
                    var arr = (ArrayInstance)obj;
                    for(var i = 0; i < arr.Length; i++) {
                        // The last element passes false so it adds no break of its own; the final
                        // WriteLine below supplies it, which avoids a blank line after arrays.
                        Print(writer, arr[i], i >= arr.Length - 1 ? false : newLine);
                        if(!newLine && i < arr.Length - 1) {
                            writer.Write(", ");
                        }
                    }
                }
                else if(obj is DirectoryEntryObject) {
                    PrintDirectoryEntry(writer, ((DirectoryEntryObject)obj).Entry);
                }
                else if(obj is XmlObject) {
                    ((XmlObject)obj).WriteXml(writer);
                }
                else if(obj is ObjectInstance) {
                    PrintObject(writer, (ObjectInstance)obj);
                }
                else {
                    writer.Write(obj);
                }             
            }
            
            if(newLine) {
                writer.WriteLine();
            }
        }

        

        private static void PrintDirectoryEntry(TextWriter writer, DirectoryEntry entry)
        {
            // Prints e.g. "FD[id]: name", then creation and update times, then the roles holding
            // each permission. A role with several flags is listed under each one.
            writer.WriteLine("{0}[{1}]: {2}", (entry is DirectoryEntryInfo ? DirEntryTypesMap[((DirectoryEntryInfo)entry).Type] : DirEntryTypeNamesMap[entry.GetType().Name]), entry.Id, entry.Name);
            writer.WriteLine("C: {0} U: {1}", entry.CreatedOn, entry.UpdatedOn);
            var readRoles = from perm in entry.AccessControlList where perm.Permission.HasFlag(Permission.Read) select perm.Role; 
            var writeRoles = from perm in entry.AccessControlList where perm.Permission.HasFlag(Permission.Write) select perm.Role; 
            var createChildrenRoles = from perm in entry.AccessControlList where perm.Permission.HasFlag(Permission.CreateChildren) select perm.Role; 
            writer.WriteLine("R: {0} W: {1} CC: {2}", String.Join(", ", readRoles), String.Join(", ", writeRoles), String.Join(", ", createChildrenRoles));
        }

        /// <summary>
        /// Disposing the XmlWriter in finally flushes the indented XML and releases it even if
        /// WriteTo throws.
        /// </summary>
        private static void WriteXml(this XmlObject xmlObject, TextWriter writer)
        {
            var xmlWriter = XmlWriter.Create(writer, new XmlWriterSettings { Indent = true });
            try {
                xmlObject.Xml.WriteTo(xmlWriter);
            }
            finally {
                xmlWriter.Dispose();
            }
        }

        /// <summary>
        /// Two spaces per level, so Indentation(3) returns six spaces.
        /// </summary>
        private static string Indentation(int size)
        {
            var sb = new StringBuilder();
            for(var i = 0; i < size; i++) {
                sb.Append("  ");
            }
            return sb.ToString();
        }

        /// <summary>
        /// indSize is the parent's depth, and the value is drawn at indSize + 1. indentThisLine is
        /// true for array items that start their own line and false after "key: ". objAtNewLine
        /// moves a nested object or array below its key.
        /// </summary>
        private static void PrintObjectValue(TextWriter writer, object obj, int indSize, bool indentThisLine, bool objAtNewLine)
        {
            if(obj is ArrayInstance) {
                if(objAtNewLine) {
                    writer.WriteLine();
                }

                PrintArray(writer, (ArrayInstance)obj, indSize + 1);
            }
            else if(obj is XmlObject) {
                if(indentThisLine) {
                    writer.Write(Indentation(indSize + 1));
                }
                // Nested XML prints only the placeholder "XML", not its contents.
                writer.Write("XML");
            }
            else if(obj is ObjectInstance && 
                !(obj is DateInstance) &&
                !(obj is NumberInstance) &&
                !(obj is StringInstance) &&
                !(obj is BooleanInstance)) {

                if(objAtNewLine) {
                    writer.WriteLine();
                }

                PrintObject(writer, (ObjectInstance)obj, indSize + 1);
            }
            else if(obj is string || obj is StringInstance) {
                if(indentThisLine) {
                    writer.Write(Indentation(indSize + 1));
                }
                // Strings are quoted, so the string "5" and the number 5 print differently.
                writer.Write("'");
                writer.Write(obj.ToString());
                writer.Write("'");
            }
            else {
                if(indentThisLine) {
                    writer.Write(Indentation(indSize + 1));
                }
                writer.Write(obj.ToString());
            }
        }

        private static void PrintObject(TextWriter writer, ObjectInstance obj, int indSize = 0)
        {
            writer.WriteLine(Indentation(indSize) + "{");

            // Every printed property, including the last, ends with a comma. Example: {a: 1} at
            // depth 0 prints "{", then "  a: 1,", then "}".
            foreach(var pnv in obj.Properties) {
                // skip functions, they can't be serialized
                if(!(pnv.Value is FunctionInstance)) {
                    writer.Write("{0}{1}: ", Indentation(indSize + 1), pnv.Key);
                    PrintObjectValue(writer, pnv.Value, indSize, false, true);
                    writer.WriteLine(",");
                }
            }

            // There is no trailing newline; the caller writes the following comma or line break.
            writer.Write(Indentation(indSize) + "}");
        }

        private static void PrintArray(TextWriter writer, ArrayInstance arr, int indSize = 0)
        {
            writer.WriteLine(Indentation(indSize) + "[");

            foreach(var item in arr.ElementValues) {
                PrintObjectValue(writer, item, indSize, true, false);
                writer.WriteLine(",");
            }

            writer.Write(Indentation(indSize) + "]");
        }
    }
}
