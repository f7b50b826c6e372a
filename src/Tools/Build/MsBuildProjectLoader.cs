using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Xml;

namespace Tools.Build
{
	using Common;

	public class MsBuildProjectLoader : ProjectLoader
	{
		/// <summary>
		/// Case-insensitive, so a library listed in different letter cases is downloaded only once.
		/// </summary>
		private readonly HashSet<string> _libraries = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase);
		private int _filescopied;

		/// <summary>
		/// Gets the DOM of the msbuild project file.
		/// </summary>
		public MsBuildXmlDocument DOM
		{
			get { return _dom.Value; }
		}

		/// <summary>
		/// Namespace manager of the DOM.
		/// </summary>
		public XmlNamespaceManager NSMGR
		{
			get { return DOM.NSMGR; }
		}

		/// <summary>
		/// Gets the name space URI used by MSBuild project files.
		/// </summary>
		public const string MsBuildNamespaceURI = @"http://schemas.microsoft.com/developer/msbuild/2003";

		/// <summary>
		/// The uri of the project file to load or a directory where we can locate the file.
		/// </summary>
		public Uri Source { get; set; }

		/// <summary>
		/// The base directory at where we should download the project and its files, to build
		/// another project locally.
		/// </summary>
		public string Destination { get; set; }

		protected CookieContainer Cookies { get; private set; }

		/// <summary>
		/// The root uri that specifies where we download the project files from.
		/// </summary>
		protected Uri Root
		{
			get { return _root.Value; }
		}

		public MsBuildProjectLoader()
		{
			Cookies = new CookieContainer();
			// The DOM and root are lazy, so Source may be set after construction and is only read
			// at the first access.
			Invalidate();
		}

		protected bool Verbose
		{
			get
			{
				return ClassTrace.IsTraceEnabled(typeof(ProjectLoaderTraceFlag)) ||
					ClassTrace.IsTraceEnabled(typeof(MsBuildProjectLoader));
			}
		}

		private void Trace(string format, params object[] args)
		{
			if (Verbose)
				Log.Debug(format, args);
		}

		private void Invalidate()
		{
			_dom = new Lazy<MsBuildXmlDocument>(ValidateDOM);
			// Resolving "." against the project URI gives the directory that contains it, the base
			// for relative paths.
			_root = new Lazy<Uri>(() => new Uri(Source, "."));
		}

		private MsBuildXmlDocument ValidateDOM()
		{
			MsBuildXmlDocument result = new MsBuildXmlDocument();

			using (Stream file = GetFileStream(Source))
			{
				result.Load(file);
			}

			return result;
		}

		public void Download()
		{
			// make sure the directory exists...
			Directory.CreateDirectory(Destination);

			// Get list of files relative to the DOM location
			var files =
				from XmlElement x in DOM.SelectNodes(@"//z:ClCompile | //z:ClInclude", NSMGR)
				select x.GetAttribute("Include");

			foreach (string f in files)
			{
				// MSBuild paths use backslashes, which a URI would not treat as separators.
				string filepath = f.Replace('\\', '/');
				// URLs...
				GetFile(new Uri(Source, filepath));
			}

			// Get project
			GetFile(Source);

			// The project file itself is fetched after its sources, then the relative link
			// libraries.
			GetLibraries();

			Trace("copied {0} file(s).", _filescopied);
		}

		private WebRequest CreateRequest(Uri uri)
		{
			WebRequest result = WebRequest.Create(uri);
			HttpWebRequest hreq = result as HttpWebRequest;

			if (hreq != null)
			{
				hreq.CookieContainer = Cookies;
			}

			return result;
		}

		private Stream GetFileStream(Uri uri)
		{
			WebRequest req = CreateRequest(uri);

			MemoryStream result;

			using (WebResponse resp = req.GetResponse())
			{
				// download...
				using (Stream responsestream = resp.GetResponseStream())
				{
					result = new MemoryStream();
					// The whole response is buffered so the stream stays usable after the response
					// is closed.
					responsestream.CopyTo(result);
				}
			}

			result.Position = 0;
			return result;
		}

		/// <summary>
		/// Download file.
		/// </summary>
		///
		/// <param name="uri">
		/// Download this file into Destination.
		/// </param>
		private void GetFile(Uri uri)
		{
			try
			{
				WebRequest req = CreateRequest(uri);
				string relativepath = Uri.UnescapeDataString(
					Root.MakeRelativeUri(uri).ToString());
				string relativedir = Path.GetDirectoryName(relativepath);
				string destinationroot = Path.GetFullPath(Destination);
				string destinationpath = Path.GetFullPath(Path.Combine(destinationroot, relativepath));

				// Downloaded names come from the project file; any path resolving outside
				// Destination, for example "../x.c", is refused.
				if (!IsInsideDirectory(destinationroot, destinationpath))
				{
					throw new IOException(
						"E2816-14: file " + relativepath.Quote() +
						" resolves outside of " + destinationroot.Quote() + ".");
				}

				if (!string.IsNullOrEmpty(relativedir))
					Directory.CreateDirectory(Path.Combine(
						Destination, relativedir));

				string filename = Path.GetFileName(relativepath);

				Trace("copy {0} -> {1} ...", uri, destinationpath);

				WebResponse resp;
				Stream responsestream;

				using (resp = req.GetResponse())
				using (responsestream = resp.GetResponseStream())
				using (Stream file = File.Create(destinationpath))
				{
					responsestream.CopyTo(file);
					_filescopied++;
				}
			}
			catch (Exception e)
			{
				Log.Warning(
					"{0}", "E2816-13: MS project loader failed to download " +
					uri.ToString().Quote() + ":\n" + e.Message);

				throw e;
			}
		}

		private static bool IsInsideDirectory(string directory, string path)
		{
			// The trailing separator stops a sibling such as "C:\work2" passing as inside
			// "C:\work".
			string prefix = directory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) +
				Path.DirectorySeparatorChar;

			return path.StartsWith(prefix, StringComparison.Ordinal);
		}

		/// <summary>
		/// Special logic for handling dependencies. Relative libraries the
		/// project links against are downloaded as well.
		/// </summary>
		private void GetLibraries()
		{
			var deps =
					from XmlElement c in DOM.SelectNodes(@"//z:Link/z:AdditionalDependencies", NSMGR)
					select c.InnerText into t
					where !string.IsNullOrEmpty(t)
					select t;

			foreach (string d in deps)
			{
				string[] dd = d.Split(';');

				foreach (string l in dd)
				{
					// Only relative entries containing a slash or backslash are fetched; plain names like
					// "kernel32.lib" are left to the linker.
					string lib = l.Replace('\\', '/');
					if (lib.Contains("/") && !Path.IsPathRooted(lib))
					{
						if (_libraries.Add(lib))
						{
							Trace("R3341-03: including library {0}.", lib.Quote());
							GetFile(new Uri(Source, lib));
						}
					}
				}
			}
		}

		private Lazy<MsBuildXmlDocument> _dom;
		private Lazy<Uri> _root;
	}
}
