/*
 * Reads directory content straight from the local file system, passing each path unchanged to the
 * matching System.IO call.
 */
using System;
using System.Collections.Generic;
using System.IO;

using Flower.Logging;

using SearchOption = System.IO.SearchOption;
using File = System.IO.File;
using Directory = System.IO.Directory;

namespace Flower.Directory.Management
{
	/// <summary>
	/// Represents an object file import source that utilizes files located on
	/// the file system.
	/// </summary>
	internal class FileSystemDirectoryImportSource : IDirectoryImportSource
	{
		#region IDirectoryImportSource Methods

		public bool FileExists(string path)
		{
			return File.Exists(path);
		}

		public bool DirectoryExists(string path)
		{
			return System.IO.Directory.Exists(path);
		}
		
		public T ReadFile<T>(string path, Func<Stream, T> readAction)
		{
			// The stream is opened read-only and disposed once readAction returns or throws, so
			// the result must not hold on to it; a missing file throws instead of returning a
			// value.
			using (var f = new FileStream(path, FileMode.Open, FileAccess.Read))
			{
				return readAction(f);
			}
		}

		public IEnumerable<string> EnumerateFiles(string path, string pattern)
		{
			// Lists only the files directly inside path, not those in subdirectories.
			return System.IO.Directory.EnumerateFiles(path, pattern, SearchOption.TopDirectoryOnly);
		}

		#endregion
	}
}
