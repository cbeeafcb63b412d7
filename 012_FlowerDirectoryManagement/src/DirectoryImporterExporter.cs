using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using Flower.Directory.Util;
using Flower.Logging;
using Flower.Services;
using Flower.Services.Data;
using Ionic.Zip;

namespace Flower.Directory.Management
{
	/// <summary>
	/// Exports directory entries to a folder or a ZIP archive and imports them back. Each entry is
	/// one XML file named after the entry, in folders that mirror the directory's paths
	/// ("/Workflows/Sample/Flow" gives "Workflows/Sample/Flow.xml"); an entry's children are in the
	/// folder of the same name beside its file.
	/// </summary>
	public static class DirectoryImporterExporter
	{
		private const string ENTRY_FILE_EXTENSION = ".xml";

		private static readonly Log Log = LogManager.CreateLog(typeof (DirectoryImporterExporter).Name);

		public static void ImportFromFileSystem(IDirectory directory, string path)
		{
			Import(directory, new FileSystemDirectoryImportSource(), path);
		}

		public static void ImportFromArchive(IDirectory directory, string path)
		{
			using (var zipFile = ZipFile.Read(path))
			{
				Import(directory, new ZipFileDirectoryImportSource(zipFile), string.Empty);
			}
		}

		public static void ExportToFileSystem(IDirectory directory, string path, DirectoryEntryTypes entryTypes)
		{
			System.IO.Directory.CreateDirectory(path);
			Export(directory, entryTypes,
				folder => System.IO.Directory.CreateDirectory(Path.Combine(path, folder)),
				(file, data) => File.WriteAllBytes(Path.Combine(path, file), data));
		}

		public static void ExportToArchive(IDirectory directory, string path, DirectoryEntryTypes entryTypes)
		{
			using (var zipFile = new ZipFile())
			{
				Export(directory, entryTypes,
					folder =>
					{
						if (!zipFile.ContainsEntry(folder.Replace('\\', '/') + "/"))
						{
							zipFile.AddDirectoryByName(folder.Replace('\\', '/'));
						}
					},
					(file, data) => zipFile.AddEntry(file.Replace('\\', '/'), data));
				zipFile.Save(path);
			}
		}

		/// <summary>
		/// Writes the entries of the chosen types and, so that they can be found and restored,
		/// the entries above them. Link targets are written as paths, since ids differ between
		/// directories.
		/// </summary>
		private static void Export(IDirectory directory, DirectoryEntryTypes entryTypes,
			Action<string> writeFolder, Action<string, byte[]> writeFile)
		{
			var entries = new Dictionary<string, DirectoryEntry>();
			foreach (var entry in DirectoryFind.Find(directory, "/**", entryTypes))
			{
				entries[directory.GetPathById(entry.Id)] = entry;
			}

			foreach (var entryPath in entries.Keys.ToList())
			{
				for (var ancestor = DirectoryUtil.AncestorPath(entryPath, 1); ancestor != "/"; ancestor = DirectoryUtil.AncestorPath(ancestor, 1))
				{
					if (!entries.ContainsKey(ancestor))
					{
						entries[ancestor] = directory.Get(ancestor);
					}
				}
			}

			// Shorter paths first, so every folder is written before the files in it.
			foreach (var pair in entries.OrderBy(p => p.Key.Length))
			{
				var segments = DirectoryUtil.SplitPath(pair.Key);
				var file = Path.Combine(segments);
				var link = pair.Value as Link;
				if (link != null && DirectoryUtil.IsId(link.Target))
				{
					link.Target = directory.GetPathById(link.Target);
				}

				if (segments.Length > 1)
				{
					writeFolder(Path.Combine(segments.Take(segments.Length - 1).ToArray()));
				}

				using (var stream = new MemoryStream())
				{
					pair.Value.WriteAsReadableXml(stream);
					writeFile(file + ENTRY_FILE_EXTENSION, stream.ToArray());
				}
				Log.Info(string.Format("Exported {0}.", pair.Key));
			}
		}

		private static void Import(IDirectory directory, IDirectoryImportSource source, string path)
		{
			var links = new List<Link>();
			ImportFolder(directory, source, path, "/", links);

			// Links are saved again once every entry exists, with their target paths turned back
			// into ids.
			foreach (var link in links)
			{
				var target = directory.GetInfo(link.Target);
				if (target != null)
				{
					link.Target = target.Id;
					directory.Save(null, link);
				}
			}
		}

		private static void ImportFolder(IDirectory directory, IDirectoryImportSource source, string path,
			string directoryPath, List<Link> links)
		{
			foreach (var file in source.EnumerateFiles(path, "*" + ENTRY_FILE_EXTENSION).ToList())
			{
				var entry = source.ReadFile(file,
					stream => (DirectoryEntry) new DataContractSerializer(typeof (DirectoryEntry)).ReadObject(stream));
				var entryPath = (directoryPath == "/" ? string.Empty : directoryPath) + "/" + entry.Name;

				// An entry that is there already is rewritten in place.
				var existing = directory.GetInfo(entryPath);
				entry.Id = (existing != null) ? existing.Id : null;
				entry.Id = directory.Save(directoryPath, entry);
				Log.Info(string.Format("Imported {0}.", entryPath));

				if (entry is Link && !DirectoryUtil.IsId(((Link) entry).Target))
				{
					links.Add((Link) entry);
				}

				var folder = Path.Combine(path, entry.Name);
				if (source.DirectoryExists(folder))
				{
					ImportFolder(directory, source, folder, entryPath, links);
				}
			}
		}
	}
}
