using System;
using System.IO;
using Common;
using DORLERIA.Content;
using DORLERIA.FileSystems;
using DORLERIA.Changes;
using DORLERIA.Streams;
using System.Collections.Generic;

namespace DORLERIA.Manifest.Builder
	{///<summary>IncludeFiles represents the collection of include files for a publication.</summary>
	/// <summary>
	/// Keyed by file name, so a second file with the same name replaces the first one. The
	/// disposition flags of both are merged in SetIncludeFile.
	/// </summary>
	public class IncludeFiles
		{private readonly Dictionary<string,IncludeFile> _files;
		
		///<summary>Count represents the number of include file objects.</summary>
		///<value>The number value.</value>
		public int Count			=> _files.Count;

		///<summary>RelativePath represents the current file context.</summary>
		public string RelativePath	{get;set;}
		
		///<summary>WorkingDirectory represents the active working directory.</summary>
		public string WorkingDirectory	{get;set;}
		
		///<summary>Working represents the Working file system.</summary>
		public IFileSystemProjector Working {get;set;}
		
		///<summary>Workspace represents the workspace file system.</summary>
		public IFileSystemProjector Workspace {get;set;}

		///<summary>LocalFileSystem represents the local file system projector.</summary>
		public IFileSystemProjector LocalFileSystem {get;set;}

		///<summary>Files represents the collection of files.</summary>
		///<value>The IncludeFileObjects instance.</value>
		public IEnumerable<IncludeFile> Files		=> _files.Values;
		
		///<summary>Creates a new empty instance.</summary>
		public IncludeFiles()
			{_files	= new Dictionary<string, IncludeFile>();
			}

		///<summary>Adds a new link to the enclosure.</summary>
		///<param name="uri">The commonly-used URI for the file.</param>
		///<param name="disposition">The file's intended disposition.</param>
		///<returns>The target link instance.</returns>
		public IncludeFile Add(string uri, IncludeDisposition disposition = IncludeDisposition.Unspecified)
			{UriDiscriminator d = new UriDiscriminator(uri, WorkingDirectory);
			// Every branch below either assigns p or throws, so p is always set when Stats is
			// called.
			IncludeFile r = null;
			IFileSystemProjector p;
			string path = d.RelativePath;
			if (d.IsLocal)
				{//local - working directory or mount file
				// Only working-directory paths are combined with RelativePath; workspace paths are
				// used as the discriminator returns them.
				if (d.InWorkingDirectory)
					{//working directory
					p		= Working ?? throw new NotSupportedException(
						"E4957-08: working directory not supported.");
					path	= PathBuilder.Combine(RelativePath , d.RelativePath);
					}
				else p	= Workspace ?? throw new NotSupportedException(
					"E4957-59: workspace not supported.");
				}
			else
				//other file path
				switch(d.URI.Scheme)
					{case "file":
						p	= LocalFileSystem ?? throw new NotSupportedException(
							"E4957-10: local file-system projector unavailable.");
						break;
					default:
						// Only local paths and file URIs are accepted; any other scheme fails
						// here, before any lookup.
						throw new NotSupportedException("E4957-11: URI scheme "
							+ d.URI.Scheme.Quote(QuoteFormat.SingleQuoteEscapeDuplicate) + " was not supported.");
					}
			Change c	= p.Stats(path);
			// A missing entry and an entry whose kind is not user-visible are both reported as not
			// found.
			if (c == null || !c.Kind.IsUserVisible())
				throw new System.IO.FileNotFoundException("E4957-09: include file " + uri.Quote(QuoteFormat.SingleQuoteEscapeDuplicate) + " was not found.");
			r			= new ProjectorIncludeFile(c, p, path);
			r.Disposition = disposition;
			// Keyed by the discriminator's file name, not the full path, so files with the same
			// name in different folders overwrite each other.
			SetIncludeFile(d.FileName, r);
			return r;
			}

		///<summary>Adds a static file to the include files set.</summary>
		///<param name="name">The file's host-local name.</param>
		///<param name="content">The file's binary content.</param>
		///<returns>A new added file.</returns>
		public IncludeFile Add(string name,Stream content)
			{IncludeFile r = new StaticIncludeFile(name, content);
			// Static files share the name key space with projector files and can replace them.
			SetIncludeFile(r.Name, r);
			return r;
			}

		///<summary>Returns a value that indicates whether the builder contains the named file declaration.</summary>
		///<param name="name">The target file name.</param>
		///<returns>True if the named file declaration is known, otherwise false.</returns>
		public bool Contains(string name)	=>_files.ContainsKey(name);

		///<summary>Sets the include file declaration for the target.</summary>
		///<param name="argument">The argument link.</param>
		private void SetIncludeFile(string filename, IncludeFile argument)
			{IncludeDisposition d = IncludeDisposition.Unspecified;
			//Preserve the previous disposition.
			if (_files.TryGetValue(filename, out IncludeFile s))
				d	= s.Disposition;
			// The flags are merged with OR, so a later Add can add disposition bits but never
			// clear one set by an earlier entry with the same name.
			argument.Disposition	|= d;
			_files[filename]	= argument;
			}
		}
	}
