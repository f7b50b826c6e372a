/*
 * Caches manifest entries in a path tree and, for each requested path, picks the source registered
 * at the longest matching prefix of that path. Sources and entries live in two separate trees,
 * each guarded by its own lock, so registering a source never waits on entry lookups. GetEntry
 * creates each entry once under the entry lock and then waits for it to load outside the lock.
 * Invalidate removes entries from the tree before discarding them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

using DORLERIA.Diagnostics;

using Common;

using Security.Context;

namespace DORLERIA.Manifest
{
	public class DORLERIAManifestCache : IManifestCache, IServiceProvider
	{
		public DORLERIAManifestCache(IServiceProvider parent)
		{
			Parent = parent;
			_syncroot = new object();
			_sources = new Tree<IManifestSource>();
			_entries = new Tree<ManifestEntry>();
		}

		public override string ToString() => GetType().Name;

		protected bool Verbose => ClassTrace.IsTraceEnabled(typeof(DORLERIAManifestVerboseTraceFlag));

		/// <summary>
		/// Because of the Conditional attribute, calls to this method and their argument
		/// expressions are dropped entirely from non-DEBUG builds.
		/// </summary>
		[System.Diagnostics.Conditional("DEBUG")]
		protected void Trace(bool condition, string message, params object[] data)
		{
			if (condition)
				Log.Create(LogSeverity.debug).WithHeader("[{0,-30}] {1}", this, message).WithData(data)
					.Submit();
		}

		protected void Warning(bool condition, string message, params object[] data)
		{
			if (condition)
				Log.CreateWarning().WithHeader("[{0,-30}] {1}", this, message).WithData(data).Submit();
		}

		/// <summary>
		/// Finds the source at the longest matching prefix. With ["a","b","c"] it tries a/b/c, then
		/// a/b, then a, then the empty prefix, and returns the first registered source; it returns
		/// null when none matches.
		/// </summary>
		internal IManifestSource GetSource(IEnumerable<string> argument)
		{
			string[] workspaceuri = argument.ToArray();
			IManifestSource lookup = null;

			lock (_sources)
			{
				for (int i = workspaceuri.Length; 0 <= i; --i)
				{
					IManifestSource registered = _sources.Get(workspaceuri.Take(i));

					if (registered != null)
					{
						lookup = registered;
						break;
					}
				}
			}

			return lookup;
		}


		object IServiceProvider.GetService(Type stype) => Parent?.GetService(stype);

		#region IManifestCache Members ---------------------------------------------------------------------------

		/// <summary>
		/// Throws FileNotFoundException when no source covers the path. Concurrent callers for the
		/// same path share one entry, and so one load, and any load failure surfaces from the
		/// await.
		/// </summary>
		public async Task<IManifestEntry> GetEntry(IEnumerable<string> path)
		{
			IManifestSource source = GetSource(path);

			if (source == null)
				throw new FileNotFoundException("E4431-02: manifest source not registered for path " + path.ToRootedPath().Quote() + ".");

			ManifestEntry result;

			lock (_syncroot)
			{
				ManifestEntry entry = _entries.Get(path);

				if (entry != null)
				{
					result = entry;
				}
				else
				{
					result = new ManifestEntry(this, source, path);

					_entries.Set(path, result);
				}
			}

			// Awaited outside the lock so that a slow load does not block lookups of other paths.
			await result.IsReady();

			return result;
		}

		/// <summary>
		/// With recurse, the whole subtree under the path is collected and cleared; otherwise only
		/// the entry at the path is collected. Either way the slot is set to null, so the next
		/// GetEntry builds a fresh entry.
		/// </summary>
		public void Invalidate(IEnumerable<string> path, bool recurse)
		{
			IEnumerable<ManifestEntry> invalidated;

			lock (_syncroot)
			{
				if (recurse)
				{
					// Materialized with ToList before Clear so the collected entries outlive their
					// removal from the tree.
					invalidated = _entries.SelfAndDescendants(path).Select(t => t.Value!).OfType<ManifestEntry>().ToList();

					_entries.Clear(path);
				}
				else
				{
					ManifestEntry e = _entries.Get(path);

					if (e != null)
						invalidated = new ManifestEntry[] { e };
					else
						invalidated = new ManifestEntry[0];
				}

				_entries.Set(path, null);
			}

			if (invalidated.Any())
			{
				foreach (ManifestEntry e in invalidated)
					e.Discard();
			}
		}

		public void RegisterSource(IManifestSource source, IEnumerable<string>? path = null)
		{
			lock (_sources)
			{
				_sources.Set(path, source);
			}
		}

		#endregion //--------------------------------------------------------------------------------------------

		#region Data ---------------------------------------------------------------------------------------------

		private readonly object _syncroot;
		private readonly Tree<IManifestSource> _sources;
		private readonly Tree<ManifestEntry> _entries;

		public IServiceProvider Parent { get; }

		#endregion //--------------------------------------------------------------------------------------------
	}
}
