using System;
using System.Collections.Generic;
using System.IO;

using Directory = System.IO.Directory;

namespace Flower.Directory.Management
{
	/// <summary>
	/// Represents an entity which provides read access to a directory.
	/// </summary>
	internal interface IDirectoryImportSource
	{
		/// <summary>
		/// Determines whether the specified file exists.
		/// </summary>
		/// <param name="path">The file path to check.</param>
		/// <returns>
		/// true if the caller has the required permissions and path contains
		/// the name of an existing file; otherwise, false. This method also
		/// returns false if path is null, an invalid path, or a zero-length
		/// string. If the caller does not have sufficient permissions to read
		/// the specified file, no exception is thrown and the method returns
		/// false regardless of the existence of path.
		/// </returns>
		bool FileExists(string path);

		/// <summary>
		/// Determines whether the specified path refers to an existing
		/// directory on the disk.
		/// </summary>
		/// <param name="path">The path to test.</param>
		/// <returns>
		/// true if path is an existing directory; false if directory does not
		/// exist or an error occurs when trying to determine if the specified
		/// file exists.
		/// </returns>
		bool DirectoryExists(string path);

		/// <summary>
		/// The stream is only valid inside readAction; whatever readAction returns becomes the
		/// result, and the stream is disposed afterwards.
		/// </summary>
		T ReadFile<T>(string path, Func<Stream, T> readAction);

		/// <summary>
		/// Only the files directly in the folder at path whose names match pattern are returned, as
		/// paths in the form the source itself uses.
		/// </summary>
		IEnumerable<string> EnumerateFiles(string path, string pattern);
	}
}
