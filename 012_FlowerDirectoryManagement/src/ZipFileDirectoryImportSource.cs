using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using Ionic.Zip;

using Flower.Logging;

namespace Flower.Directory.Management
{
	/// <summary>
	/// Represents an object file import source that utilizes files located in
	/// a ZIP archive.
	/// </summary>
	internal class ZipFileDirectoryImportSource : IDirectoryImportSource
	{
		/// <summary>
		/// Initializes a new instance of the ZipFileDirectoryImportSource
		/// class using the specified archive.
		/// </summary>
		/// <param name="zipFile">The ZIP file to read.</param>
		public ZipFileDirectoryImportSource(ZipFile zipFile)
		{
			_zipFile = zipFile;
		}

		private readonly ZipFile _zipFile;

		#region IDirectoryImportSource Methods

		private static string TransformPath(string path)
		{
			// Backslashes are replaced with forward slashes for ZipFile support.
			var s = path.Length > 0 && path[0] == '\\' ? path.Substring(1) : path;
			s = s.Replace('\\', '/');

			return s;
		}
		
		public bool FileExists(string path)
		{
			return _zipFile.ContainsEntry(TransformPath(path));
		}

		public bool DirectoryExists(string path)
		{
			// Folder entries in a ZIP archive end with a slash, so "a\b" is looked up as "a/b/".
			return _zipFile.ContainsEntry(TransformPath(path) + '/');
		}

		public T ReadFile<T>(string path, Func<Stream, T> readAction)
		{
			// The archive is locked for the whole read, so two threads never read entries of the
			// same archive at once.
			lock(_zipFile)
				using (var f = _zipFile[TransformPath(path)].OpenReader())
					return readAction(f);
		}

		public IEnumerable<string> EnumerateFiles(string path, string pattern)
		{
			// Entry names are returned as stored in the archive, with forward slashes.
			return _zipFile.SelectEntries(pattern, TransformPath(path)).Select(
				ent => ent.FileName
			);
		}

		#endregion
	}
}
