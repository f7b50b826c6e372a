/*
 * Exposes a zip archive as a read-only namespace of change sets. Source names the archive, either
 * as an absolute file URI string or as an open stream. The archive opens lazily on first use and
 * reopens after Source changes, which also drops cached contents. Read selects the entries under
 * the requested path and depth, arranges them in a tree and converts that tree into directory and
 * file changes. It keeps one ZipFileContent per entry, so entry bytes are copied only when
 * requested. Archive access in Read and ReadContent is serialized on SyncRoot.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using DORLERIA.Changes;
using DORLERIA.Content;
using DORLERIA.Extensions;
using DORLERIA.Interfaces;
using DORLERIA.Streams;
using DORLERIA.Streams.Caching;
using Common;
using Common.Stateful;

namespace DORLERIA.Namespaces
{
	public class ZipFileNamespace : StatefulObject, INamespaceIO
	{
		// locks...
		private object SyncRoot { get; }

		// mutable state
		private object _originalsource;
		private Lazy<ZipArchive> _archive;

		// mutable state
		private readonly Dictionary<ZipArchiveEntry, ZipFileContent> _contentmap;

		public ZipFileNamespace()
		{
			SyncRoot = new object();
			_contentmap = new Dictionary<ZipArchiveEntry, ZipFileContent>();
			InvalidateArchive();
		}

		#region STATEFUL

		/// <summary>
		/// A compatibility layer for source property update.
		/// Property setter is called by host as part of the repository open and close operations and is not intended to be called from the ns context.
		/// </summary>
		public object Source
		{
			get { return _originalsource; }
			set
			{
				lock (SyncRoot)
				{
					if (_archive.IsValueCreated)
					{
						_archive.Value.Dispose();
					}
					lock (_contentmap)
					{
						// Cached contents refer to entries of the old archive, so they are cleared
						// together with it.
						_contentmap.Clear();
					}
					_originalsource = value;
					// The archive is reopened lazily on next access; the old archive is
					// disposed here.
					InvalidateArchive();
				}
			}
		}

		#endregion

		#region CODE

		protected ZipArchive Archive => _archive.Value;

		protected bool Verbose => ClassTrace.IsTraceEnabled(GetType());

		private void Check(bool condition, string message)
		{
			if (!condition)
			{
				Warning(true, message ?? "W4476-01: ZIP namespace CHECK failed.");
				throw new ApplicationException(message);
			}
		}

		private void InvalidateArchive()
		{
			_archive = new Lazy<ZipArchive>(ValidateArchive);
		}
		private ZipArchive ValidateArchive()
		{
			ZipArchive archive;
			if(Source is string sourcepath)
			{
				if(Uri.TryCreate(sourcepath, UriKind.Absolute, out var sourceuri))
				{
					switch(sourceuri.Scheme.ToLower())
					{
					case "file":
						archive = OpenZipFile(sourceuri.LocalPath);
					break;
						default:
						throw new NotSupportedException("E4476-08: ZIP source URI scheme " + sourceuri.Scheme.Quote() +  " was not supported.");
					}
				}
				else
				{
					throw new ArgumentException("E4476-09: ZIP source URI was malformed.");
				}
			}
			else if(Source is Stream streamsource)
			{
				// leaveOpen keeps its default of false, so disposing this archive on a later
				// Source change also disposes the caller's stream.
				archive = new ZipArchive(streamsource, ZipArchiveMode.Read);
			}
			else if(Source == null)
			{
				throw new ArgumentException("E4475-10: archive source required.");
			}
			else
			{
				throw new NotSupportedException("E4475-11: argument source [" + (Source?.ToString()) + "] was not supported.");
			}
			return archive;
		}

		private ZipArchive OpenZipFile(string localpath)
		{
			var stream = File.OpenRead(localpath);
			return new ZipArchive(stream, ZipArchiveMode.Read, leaveOpen:false);
		}

		public ChangeSet Read(ReadOptions query = null)
		{
			var root = ChangeSetFactory.CreateChangeSet();
			// setup
			query = query ?? new ReadOptions();
			int depth = query.MaximumDepth ?? int.MaxValue;
			// Without MaximumDepth the depth is unlimited. Values below 1 are raised to 1, so
			// direct children are always listed.
			depth     = depth < 1 ? 1 : depth;
			string[] findPath = query.Path ?? new string[0];
			string prefix = findPath.ToPath();
			// read
			IChangeContainer containi = root;
			lock(SyncRoot)
			{
				if(query.IncludeSelf)
				{
					if(findPath.Length == 0)
					{
						// With an empty path and IncludeSelf, the results are wrapped in a root
						// change named "$".
						var niuch = ChangeSetFactory.Any("$", Template.root);
						containi.AddElement(niuch);
						containi = niuch;
					}
					else if(Archive.GetEntry(prefix + "/") is ZipArchiveEntry dir)
					{
						var niuch = ChangeSetFactory.Directory(findPath.Last());
						containi.AddElement(niuch);
						containi = niuch;
						// The prefix gains a slash here; any other non-empty path gains it
						// below, so names like "ab" do not match under "a".
						prefix   += "/";
					}
					else  if(Archive.GetEntry(prefix) is ZipArchiveEntry file)
					{
						var niuch = CreateChangeFromEntry(file);
						containi.AddElement(niuch);
						containi = niuch;
					}
				}
				if (findPath.Length > 0 && !prefix.EndsWith("/"))
				{
					prefix += "/";
				}
				var fqtree = new Common.Tree<ZipArchiveEntry>();
				// IsPrefixOf needs a strictly longer name, so the directory entry equal to the
				// prefix is not listed as its own child.
				foreach (var it in Archive.Entries.Where((e) => IsPrefixOf(prefix, e.FullName)))
				{
					// The requested path's segments are skipped so that depth is counted from the
					// requested location.
					var parts = PathBuilder.Parse(it.FullName).Skip(findPath.Length).ToArray();
					// Deeper entries are dropped; with depth 1, only direct children of the
					// requested path are kept.
					if (parts.Length <= depth)
					{
						fqtree.Set(parts, it);
					}
				}

				ContainerFromTree(containi, fqtree, new string[0]);
			}
			// Depths above 1000, including the int.MaxValue default, are logged as infinity.
			Trace(Verbose, "M4476-11: @Read " + findPath.ToRootedPath().Quote() + " (" + (1000 < depth ? "infinity" : depth.ToString()) + "):", query.ToDebugString(), root.ToDebugString());
			return root;
		}

		public ChangeSet Write(ChangeSet cset, WriteOptions options = null)
		{
			throw new NotSupportedException("E4475-12: archive writing is not supported.");
		}

		/// <summary>
		/// Called by ZipFileContent on first load; taking SyncRoot keeps entry reads from
		/// overlapping with Read.
		/// </summary>
		internal void ReadContent(Stream destination, ZipArchiveEntry entry)
		{
			lock (SyncRoot)
			{
				using (var contentstream = entry.Open())
				{
					contentstream.CopyTo(destination);
				}
			}
		}

		/// <summary>
		/// Directory entries have an empty Name. A null entry also counts as a container, so
		/// ContainerFromTree builds a directory for it.
		/// </summary>
		private bool IsContainer(ZipArchiveEntry entry) => string.IsNullOrEmpty(entry?.Name);

		private bool IsPrefixOf(string prefix, string argument)
		{
			return argument.StartsWith(prefix) && prefix.Length < argument.Length;
		}

		private ZipFileContent GetContentForEntry(ZipArchiveEntry entry)
		{
			Check(!IsContainer(entry), "E4476-02: file entry required.");
			ZipFileContent niucontent;
			lock(_contentmap)
			{
				// Repeated Reads get the same content object for an entry, so they share its
				// loaded stream until Source changes.
				if(!_contentmap.TryGetValue(entry, out niucontent))
				{
					Trace(false, "M4476-03: ZIP content entry for " + entry.FullName.Quote() + ".");
					niucontent = new ZipFileContent(this, entry);
					_contentmap.Add(entry, niucontent);
				}
			}

			return niucontent;
		}

		private Change CreateChangeFromEntry(ZipArchiveEntry file)
		{
			var content = GetContentForEntry(file);
			// Incarnation and change time both come from LastWriteTime, and .DateTime drops its
			// offset.
			return ChangeSetFactory.File(file.Name, content)
				.WithIncarnation(file.LastWriteTime.DateTime)
				.WithChangeTime (file.LastWriteTime.DateTime);
		}

		private void ContainerFromTree(IChangeContainer container, Common.Tree<ZipArchiveEntry> tree, IEnumerable<string> path)
		{
			foreach (var child in tree.Children(path))
			{
				var entry = child.Value;
				var name = child.Path.Last();
				Change ch;
				if (IsContainer(entry))
				{
					ch = ChangeSetFactory.Directory(name);
					// The directory is filled with its whole subtree before being added, so the
					// recursion is depth-first.
					ContainerFromTree(ch, tree, path.Concat(new[] { name }));
				}
				else
				{
					ch = CreateChangeFromEntry(entry);
				}
				container.AddElement(ch);
			}
		}

		#endregion

		protected class SourceSetEvent : StatefulObject.WaitableEventBase
		{
			public object Argument { get; }
			public SourceSetEvent(object argument)
			{
				Argument = argument;
			}
		}
	}
}
