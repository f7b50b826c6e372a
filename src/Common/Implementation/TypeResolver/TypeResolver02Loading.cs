using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Common.Implementation.TypeResolver
{
	/// <summary>
	/// Class attempting to populate the cache.
	/// </summary>
	internal abstract class TypeResolver02Loading : TypeResolver01State
	{
		private readonly WaitableEventQueue<PopulateEvent> _waiters;
		private readonly HashSet<Assembly> _preloadedassemblies;
		private readonly HashSet<Assembly> _analyzedassemblies;

		/// <summary>
		/// Get the assemblies
		/// </summary>
		public override IEnumerable<Assembly> AssembliesAnalyzed => _analyzedassemblies.ToList();

		/// <summary>
		/// True if load was initiated.
		/// </summary>
		public bool WasLoaded { get; private set; }

		/// <summary>
		/// Initialize this instance.
		/// </summary>
		public TypeResolver02Loading()
		{
			_waiters = new WaitableEventQueue<PopulateEvent>();
			_preloadedassemblies = new HashSet<Assembly>();
			_analyzedassemblies = new HashSet<Assembly>();
			AddHandler<LoadStartEvent>(ProcessLoadStart);
			AddHandler<AssemblyLoadedEvent>(ProcessAssemblyLoaded);
			AddHandler<LoadCompleteEvent>(ProcessLoadCompleted);
			AddHandler<PopulateEvent>(ProcessPopulate);
		}

		/// <summary>
		/// Callback after state changed.
		/// </summary>
		/// <param name="sold"></param>
		/// <param name="snew"></param>
		protected override void OnStateChanged(ResolverState sold, ResolverState snew)
		{
			base.OnStateChanged(sold, snew);
			// Each state entry queues the event that performs its work; reaching Ready releases
			// every waiting populate request.
			if (snew is Analyzing) QueueEvent(new AnalyzeEvent());
			else if (snew is Loading) QueueEvent(new LoadStartEvent());
			else if (snew is Ready) _waiters.Complete(null, null);
		}

		/// <summary>
		/// Start loading procedure.
		/// </summary>
		protected void StartLoading()
		{
			// Only the first request starts loading; later requests while loading just wait.
			if (State is Initial)
				SetState(new Analyzing());
		}

		/// <summary>
		/// Report pre-loading a concrete assembly.
		/// </summary>
		/// <remarks>
		/// Used to skip resolver preprocessing when object cache is
		/// read from a pre-loader script.
		/// </remarks>
		/// <param name="assembly"></param>
		protected void ReportAssemblyPreloaded(Assembly assembly)
		{
			_preloadedassemblies.Add(assembly);
		}

		/// <summary>
		/// Report assembly that was analyzed.
		/// </summary>
		/// <param name="assembly"></param>
		protected void ReportAssemblyAnalyzed(Assembly assembly)
		{
			_analyzedassemblies.Add(assembly);
		}

		/// <summary>
		/// Assembly filter.
		/// </summary>
		/// <param name="assembly"></param>
		/// <returns></returns>
		protected bool ResolverAssemblyFilter(Assembly assembly)
		{
			string name = assembly.GetName().Name;
			// Prefix matching excludes platform and library assemblies from scanning; names are
			// compared case-sensitively.
			return !name.StartsWith("System.") &&
				!name.StartsWith("Microsoft.") &&
				!name.StartsWith("Newtonsoft.") &&
				!name.StartsWith("Jint") &&
				!name.StartsWith("quasadex.ui.");
		}

		/// <summary>
		/// Process load start event.
		/// </summary>
		/// <param name="e"></param>
		private void ProcessLoadStart(LoadStartEvent e)
		{
			var sw = new System.Diagnostics.Stopwatch();
			int count = 0;
			sw.Start();
			// OnAssemblyLoaded is handed over so assemblies loaded later arrive as events rather
			// than being missed.
			var items = CommonAssemblyManager.Instance.InquiryAssemblies(OnAssemblyLoaded).ToArray();
			if (Verbose) Log.CreateDebug().WithHeader("M2396-45: PTR assembly inquiry after {0:0.000}s.", sw.Elapsed.TotalSeconds)
				.WithData(items.ToSeparatorList("\n")).Submit();

			foreach (Assembly assembly in items.Where(ResolverAssemblyFilter))
			{
				// Assemblies already covered by a successful preload are skipped; without a
				// successful preload all filtered assemblies are scanned.
				if (PreloadWasSuccessful && _preloadedassemblies.Contains(assembly)) continue;
				ProcessAssembly(assembly);
				count++;
			}
			sw.Stop();
			if (Verbose)
				Log.Debug("M2270-12: {0}",
					"PTR assembly scan took " + sw.Elapsed.TotalSeconds.ToString("0.000") + "s, loaded " + NumberOfTypes.ToString() + " types, scanned " + count.ToString() + " assemblies, " + NumberOfFactoryInterfaces.ToString() + " factory interface(s).");
			// Completion is queued, not applied directly, so it is processed after events already
			// in the queue.
			QueueEvent(new LoadCompleteEvent());
		}

		/// <summary>
		/// Process load completed event.
		/// </summary>
		/// <param name="e"></param>
		private void ProcessLoadCompleted(LoadCompleteEvent e)
		{
			// A completion outside Loading leaves the state and WasLoaded unchanged.
			if (State is Loading)
			{
				this.WasLoaded = true;
				SetState(new Applying());
			}
		}

		/// <summary>
		/// Process populate event.
		/// </summary>
		/// <param name="e"></param>
		private void ProcessPopulate(PopulateEvent e)
		{
			if (State is Ready)
			{
				// Once Ready, requests complete at once instead of queueing.
				e.Complete(null);
				return;
			}
			StartLoading();
			_waiters.Enqueue(e);
		}

		/// <summary>
		/// Process assembly loaded event
		/// </summary>
		/// <param name="e"></param>
		private void ProcessAssemblyLoaded(AssemblyLoadedEvent e)
		{
			// Late assemblies are processed while Loading, Applying or once Ready; ones arriving
			// earlier are ignored by this handler.
			if (State is Ready || State is Loading || State is Applying) ProcessAssembly(e.Assembly);
		}

		private void OnAssemblyLoaded(Assembly assembly)
		{
			// Queued rather than processed directly so it runs on the state machine in order with
			// other events.
			QueueEvent(new AssemblyLoadedEvent(assembly));
		}
	}
}
