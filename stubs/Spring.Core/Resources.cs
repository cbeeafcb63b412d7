// Stand-in for Spring.NET's Spring.Core.IO resources, written from the callers in this project
// (only the members they use); not the maker's code.
using System;
using System.IO;

namespace Spring.Core.IO
{
	/// <summary>A source of configuration XML.</summary>
	public interface IResource
	{
		/// <summary>Opens the content; a resource made from a stream can be read once.</summary>
		Stream InputStream { get; }

		/// <summary>Names the resource in error messages.</summary>
		string Description { get; }
	}

	/// <summary>A resource over an already open stream.</summary>
	public class InputStreamResource : IResource
	{
		private readonly Stream _stream;
		private readonly string _description;

		public InputStreamResource(Stream inputStream, string description)
		{
			_stream = inputStream;
			_description = description;
		}

		public Stream InputStream { get { return _stream; } }

		public string Description { get { return "stream [" + _description + "]"; } }
	}

	/// <summary>A resource over a file; backslashes in the path count as separators off Windows.</summary>
	internal class FileResource : IResource
	{
		private readonly string _path;

		public FileResource(string location)
		{
			var path = location;
			if (Path.DirectorySeparatorChar != '\\')
				path = path.Replace('\\', Path.DirectorySeparatorChar);
			_path = Path.GetFullPath(path);
		}

		public Stream InputStream
		{
			get
			{
				if (!File.Exists(_path))
					throw new FileNotFoundException("Could not find file '" + _path + "'.", _path);
				return File.OpenRead(_path);
			}
		}

		public string Description { get { return "file [" + _path + "]"; } }
	}
}
