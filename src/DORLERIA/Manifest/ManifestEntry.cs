/*
 * Holds one cached manifest and loads it lazily from its source. The first call to IsReady, or the
 * first read of a result property, starts Populate, which reads the change set at Path, takes its
 * first element as the object itself and parses that element's manifest.xml. The load runs once,
 * and the result properties stay null until it completes. Discard only sets a flag, so loaded data
 * stays readable.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

using DORLERIA.Changes;
using DORLERIA.Diagnostics;
using DORLERIA.Extensions;

using Common;

namespace DORLERIA.Manifest
{
	internal class ManifestEntry : IManifestEntry
	{
		public ManifestEntry(IServiceProvider parent, IManifestSource source, IEnumerable<string> path)
		{
			Parent = parent ?? throw new ArgumentNullException(nameof(parent));
			Source = source ?? throw new ArgumentNullException(nameof(source));
			// Copied into a new array, so later changes to the caller's sequence do not affect
			// this entry's path.
			Path = path.ToArray();
			// Creating the Lazy does not start the load; that waits for IsReady or a property
			// read.
			Invalidate();
			_wsuri = new Lazy<string>(() => { return Path.ToRootedPath(); });
		}

		public ChangeSet? ChangeSet => Result?.ChangeSet;

		public IServiceProvider Parent { get; }
		public string[] Path { get; }
		public IPublicationManifest? Manifest => Result?.Manifest;
		public Change? Self => Result?.Self;
		public IManifestSource Source { get; }

		/// <summary>
		/// Reading this property, including through Manifest, Self or ChangeSet, starts the load if
		/// it has not begun.
		/// </summary>
		protected PopulateResult? Result => GetResult();

		public bool WasDiscarded { get; private set; }
		protected string WorkspaceURI => _wsuri.Value;

		private void Invalidate()
		{
			_populate = new Lazy<Task<PopulateResult>>(Populate);
		}

		public override string ToString() => GetType().Name;

		protected bool Verbose => ClassTrace.IsTraceEnabled(typeof(DORLERIAManifestVerboseTraceFlag));

		protected void Trace(bool condition, string message, params object[] data)
		{
			if (condition)
				Log.CreateDebug().WithHeader("[{0,-30}] {1}", this, message).WithData(data)
					.Submit();
		}

		protected void Warning(bool condition, string message, params object[] data)
		{
			if (condition)
				Log.CreateWarning().WithHeader("[{0,-30}] {1}", this, message).WithData(data).Submit();
		}

		public async Task IsReady()
		{
			await _populate.Value;
		}

		public async Task<Stream> ReadContent(IEnumerable<string> relativepath)
		{
			// Content paths are relative to the entry's own path; for example, ["x"] under
			// ["~","k"] reads ~/k/x.
			return await Source.ReadContent(Path.Concat(relativepath));
		}

		public void Discard()
		{
			if (!WasDiscarded)
			{
				WasDiscarded = true;
				Trace(Verbose, "M4519-01: DORLERIA manifest " + WorkspaceURI.Quote() + " discarded.");
			}
		}

		private PopulateResult? GetResult()
		{
			PopulateResult? result;

			// A faulted load also counts as completed, so Result rethrows its failure here wrapped
			// in an AggregateException.
			if (_populate.Value.IsCompleted)
			{
				result = _populate.Value.Result;
			}
			else
			{
				result = null;
			}

			return result;
		}

		private async Task<PopulateResult?> Populate()
		{
			ChangeSet cset;
			IPublicationManifest manifest;
			PopulateResult result;
			Change self;

			try
			{
				cset = await Source.ReadChangeSet(Path);
				// An empty change set means the object does not exist.
				self = cset.Elements.FirstOrDefault() ?? throw new FileNotFoundException("E4496-26: object " + Path.ToPath().Quote() + " was not found.");
				// TryReadManifest catches its own errors, so a missing or unreadable manifest
				// gives a null Manifest instead of a failed load.
				manifest = await TryReadManifest(self.ExtractChange("manifest.xml"))!;

				Trace(Verbose, "M4431-05: DORLERIA manifest " + WorkspaceURI.Quote() + " populated:", ObjectDebugFormatter.ToDebugString(manifest), cset.ToDebugString());

				result = new PopulateResult();
				result.Manifest = manifest;
				result.ChangeSet = cset;
				result.Self = self;
			}
			catch (Exception ex)
			{
				Warning(Verbose, "E4546-09: DORLERIA manifest cache failed " + "to populate " + WorkspaceURI.Quote() + " [" + ex.GetType().Name + "]:", ex);
				// Rethrown so that IsReady, and every caller awaiting it, sees the failure.
				throw ex.PreserveStackTrace();
			}

			return result;
		}

		private async Task<IPublicationManifest?> TryReadManifest(Change element)
		{
			IPublicationManifest? manifest = null;
			Stream content;

			try
			{
				// Only a user-visible manifest.xml change is read; otherwise the manifest stays
				// null.
				if (element.IsUserVisible())
				{
					using (content = await Source.ReadContent(Path.Concat(new string[] { element.Name })))
						manifest = XmlManifestFactory.Read(content);
				}
				else
				{
					Warning(Verbose, "W4436-01: DORLERIA manifest " + WorkspaceURI.Quote() + " file was not present.");
				}
			}
			catch (Exception ex)
			{
				Warning(Verbose, "E4967-02: DORLERIA manifest acquisition failed: " + ex.Message, ex);
			}

			return manifest;
		}

		#region Types --------------------------------------------------------------------------------------------

		protected class PopulateResult
		{
			public ChangeSet? ChangeSet;
			public IPublicationManifest? Manifest;
			public Change? Self;
		}

		private Lazy<Task<PopulateResult>> _populate;
		private readonly Lazy<string> _wsuri;

		#endregion //--------------------------------------------------------------------------------------------
	}
}
