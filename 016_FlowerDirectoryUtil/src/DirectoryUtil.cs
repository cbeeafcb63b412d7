using Flower.Services.Data;
using Spring.Context.Support;
using Spring.Core.IO;
using System;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Flower.Directory.Util
{
    public static class DirectoryUtil
    {
        /// <summary>
        /// Makes a name for an assembly version entry in the directory.
        /// </summary>
        public static string MakeAssemblyEntryName(AssemblyName assemblyName)
        {
            return assemblyName.Version.ToString();
        }

        /// <summary>
        /// Makes a parent path for an assembly version entry in the directory.
        /// </summary>
        public static string MakeAssemblyEntryParentPath(AssemblyName assemblyName)
        {
            return "/Assemblies/" + assemblyName.Name;
        }

        /// <summary>
        /// Makes a path for an assembly version as it saved in the directory.
        /// </summary>
        public static string AssemblyNameToPath(AssemblyName assemblyName)
        {
            return MakeAssemblyEntryParentPath(assemblyName) + "/" + MakeAssemblyEntryName(assemblyName);
        }

        /// <summary>
        /// Resolves a directory entry path from an assembly name.
        /// </summary>
        public static string ResolveAssemblyName(string assemblyName)
        {
            AssemblyName name = new AssemblyName(assemblyName);
            // Without a version, the path leads to the Latest entry, for example "Foo" gives
            // "/Assemblies/Foo/Latest".
            return name.Version == null ? MakeAssemblyEntryParentPath(name) + "/Latest" : AssemblyNameToPath(name);
        }

        public static AssemblyName AssemblyNameFromTypeName(string typeName)
        {
            int commaIndex = typeName.IndexOf(',');
            if (commaIndex > 0)
                return new AssemblyName(typeName.Substring(commaIndex + 1));
            else
                return null;
        }

        /// <summary>
        /// Makes a string unified by type and acceptable as an id or path segment.
        /// </summary>
        public static string MakeId(int id)
        {
            // For example 42 gives "#42"; IsId tells these ids from paths by the leading '#'.
            return "#" + id;
        }

        /// <summary>
        /// Makes a string unified by type and acceptable as an id or path segment.
        /// </summary>
        public static string MakeId(long id)
        {
            return "#" + id;
        }

        public static bool IsId(string idOrPath)
        {
            return idOrPath.StartsWith("#");
        }

        public static bool IsValidDirectoryEntryName(string name)
        {
            // '/' is not allowed, so a name is always one path segment.
            return !string.IsNullOrEmpty(name) && name.All(c => char.IsLetterOrDigit(c) || c == '#' || c == '-' || c == '_' || c == '.' || c == ':');
        }

        /// <summary>
        /// Splits a path into segments.
        /// </summary>
        public static string[] SplitPath(string path)
        {
            // Leading and trailing slashes are dropped, so "/" and "" both give an empty array,
            // and "/a/b/" gives ["a", "b"].
            path = path.Trim('/');
            if (path.Length > 0)
                return path.Split('/');
            else
                return new string[0];
        }

        /// <summary>
        /// Converts a local subset relative path including pid to global path or id.
        /// </summary>
        /// <param name="pid">Id of a processor with local subsets.</param>
        /// <param name="subset">Path or id of a local subset.</param>
        public static string LocalSubsetToGlobal(string pid, string subset)
        {
            // Absolute paths and ids pass through unchanged, for example pid "p1" with "s" gives
            // "/Sets/Local/p1/s".
            return subset.StartsWith("/") || IsId(subset) ?
                subset :
                "/Sets/Local/" + pid + "/" + subset;
        }

        /// <summary>
        /// Cuts the path into head and tail parts.
        /// </summary>
        /// <param name="path"></param>
        /// <param name="head"></param>
        /// <param name="tail"></param>
        public static void CutPathTailSegment(string path, out string head, out string tail)
        {
            // Examples: "/a/b" gives "/a" and "b", "/a" gives "" and "a", "a/" gives "a" and "",
            // and "a" gives "a" and "".
            int lastSlashIndex = path.LastIndexOf('/');
            if (lastSlashIndex < 0)
            {
                head = path;
                tail = string.Empty;
            }
            else if (lastSlashIndex == 0)
            {
                head = string.Empty;
                tail = path.Substring(1);
            }
            else
            {
                head = path.Substring(0, lastSlashIndex);
                if (lastSlashIndex < path.Length - 1)
                    tail = path.Substring(lastSlashIndex + 1);
                else
                    tail = string.Empty;
            }
        }

        /// <summary>
        /// Gets the last segment of the path.
        /// </summary>
        public static string LastPathSegment(string path)
        {
            string head, tail;
            CutPathTailSegment(path, out head, out tail);
            return tail;
        }

        /// <summary>
        /// Gets i-th acnestor of the path.
        /// </summary>
        public static string AncestorPath(string path, int i)
        {
            // For example "/a/b/c" with i = 2 gives "/a". The root "/" is returned however large i
            // is, and a relative path with no slash gives null.
            if (i == 0)
                return path;

            int lastSlashIndex = path.LastIndexOf('/');
            if (lastSlashIndex == 0)
                return "/";
            else if (lastSlashIndex > 0)
                return AncestorPath(path.Substring(0, lastSlashIndex), i - 1);
            else
                return null;
        }

        public static TSvc GetService<TSvc>(DirectoryEntry entry, string serviceId)
            where TSvc : class
        {
            Blob configuration;

            ServiceContainer svcc = entry as ServiceContainer;
            if (svcc != null)
                configuration = svcc.Configuration;
            else
            {
                Processor prc = entry as Processor;
                if (prc != null)
                {
                    configuration = prc.Configuration;
                    // A processor with no configuration yields null, but a service container with
                    // a null configuration is not caught here.
                    if (configuration == null)
                        return default(TSvc);
                }
                else
                    throw new ArgumentException("The entry is neither ServiceContainer nor Processor.", "entry");
            }

            // A new Spring context is built from the stored configuration bytes on every call, so
            // objects are not shared between calls.
            XmlApplicationContext context = new XmlApplicationContext(
                new XmlApplicationContextArgs()
                {
                    ConfigurationResources = new IResource[]
                    {
                        new InputStreamResource(new MemoryStream(configuration.Data), "Configuration")
                    }
                });
            return (TSvc)context.GetObject(serviceId);
        }
    }
}
