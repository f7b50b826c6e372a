/*
 * Writes every file of a namespace into a new zip archive and reports counts. WriteToZip reads the
 * whole namespace once and walks its changes with Filter. For each file change it creates an entry
 * at the change's path and copies the file stream into it. Directories get no entries of their
 * own.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using DORLERIA.Changes;
using DORLERIA.Extensions;
using DORLERIA.Interfaces;
using DORLERIA.Streams;
using DORLERIA.Streams.Caching;
using Common;
using Common.Stateful;

namespace DORLERIA.Namespaces
{
	public class ZipBuilderResult
	{
		public int NumberOfFiles;
		public long NumberOfBytes;
		public TimeSpan Duration;
	}

	public class ZipFileBuilder
	{
		private static bool Verbose => false;

		private static void Trace(bool condition, LogSeverity severity, string message, params object[] data)
		{
			if (condition)
			{
				Log.Create(severity).WithHeader("[{0,-30}] {1}", nameof(ZipFileBuilder), message).WithData(data).Submit();
			}
			return;
		}

		public static ZipBuilderResult WriteToZip(INamespaceIO ns, Stream destination)
		{
			ZipBuilderResult result = new ZipBuilderResult();
			var cset   = ns.Read();
			// ZipArchive's default leaveOpen is false, so disposing the archive here also closes
			// destination.
			using(var archive = new ZipArchive(destination, ZipArchiveMode.Create))
			{
				cset.Filter((c) =>
				{
					if(c.Change.IsFile())
					{
						var path = c.Path.ToPath();
						Trace(Verbose, LogSeverity.debug, "M4833-17: ZIP builder including " + path.Quote() + " ...");
						var entry = archive.CreateEntry(path);
						using(var inputstream  = c.Change.OpenFile())
						using(var outputstream = entry.Open())
						{
							inputstream.CopyTo(outputstream);
							result.NumberOfFiles++;
							// The byte total adds the source stream's Length, not the compressed
							// size of the entry.
							result.NumberOfBytes += inputstream.Length;
						}
					}
					return true; // no removals.
				}, false);
			}

			return result;
		}
	}
}
