using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Reflection;

namespace Common.Implementation.TypeResolver
{
	/// <summary>
	/// Members are numbered after the layer names of this class chain, which the analyzer would
	/// otherwise flag.
	/// </summary>
	[SuppressMessage("ReSharper", "InconsistentNaming")]
	internal abstract class TypeResolver00Abstract
	{
		/// <summary>
		/// Cache (file) base name
		/// </summary>
		public const string TypeCacheFileName = "type-cache-2397.tmp";

		/// <summary>
		/// File name of type cache source.
		/// </summary>
		public const string TypeCacheAssemblyName = "generated.typecache";

		/// <summary>
		/// Generated class named of type cache.
		/// </summary>
		public const string TypeCacheClassName = "__TypeCache3344";

		/// <summary>
		/// Generated class namespace.
		/// </summary>
		public const string TypeCacheNamespace = "Common.Generated";

		/// <summary>
		/// Qualified (full) name of generated type cache.
		/// </summary>
		public const string TypeCacheClassFullName = TypeCacheNamespace + "." + TypeCacheClassName;

		/// <summary>
		/// Name of table file used to encode object addressing macros.
		/// </summary>
		public const string TableFile = "__ptrcache.table";

		/// <summary>
		/// Number of factory interfaces.
		/// </summary>
		protected abstract int NumberOfFactoryInterfaces { get; }

		/// <summary>
		/// Number of resolved concrete classes.
		/// </summary>
		protected abstract int NumberOfTypes { get; }

		/// <summary>
		/// True when loaded.
		/// </summary>
		public bool IsTypeCacheInUse => TypeCache != null;

		/// <summary>
		/// State of the type resolver.
		/// </summary>
		protected abstract ResolverState State { get; }

		/// <summary>
		/// Path of the pre-loader script.
		/// </summary>
		protected abstract string PreloadFilePath { get; }

		/// <summary>
		/// True if the cache was pre-loaded successfully.
		/// </summary>
		protected abstract bool PreloadWasSuccessful { get; }

		/// <summary>
		/// Verbose setting for this instance.
		/// </summary>
		public bool Verbose => PartialTypeResolver.Verbose;

		/// <summary>
		/// Show resolver errors as warnings.
		/// </summary>
		public bool ShowResolverErrors => Verbose;

		/// <summary>
		/// Trace events.
		/// </summary>
		public bool ShowEvents => Verbose;

		/// <summary>
		/// Trace caching and generation.
		/// </summary>
		public bool ShowCodeGeneration => false;

		/// <summary>
		/// Queried by caller instances when deciding whether code should be
		/// generated.
		/// </summary>
		public virtual bool EnableGeneratedCode => true;

		/// <summary>
		/// Specifies whether code generation is allowed by the implenting instance.
		/// </summary>
		public virtual bool EnableCodeGeneration => true;

		/// <summary>
		/// Show assembly loading errors.
		/// </summary>
		public bool ShowAssemblyLoadingErrors = true;

		/// <summary>
		/// Show state transitions.
		/// </summary>
		public bool ShowState = false;

		/// <summary>
		/// Initialize instance.
		/// </summary>
		protected TypeResolver00Abstract() { }

		/// <summary>
		/// Show as string.
		/// </summary>
		/// <returns></returns>
		public override string ToString() => "TypeResolver";

		/// <summary>
		/// Attempt to pre-load the cache from the pre-loader script.
		/// </summary>
		protected abstract void TryPreloadScript();

		/// <summary>
		/// Search the type tree for a resolution request.
		/// </summary>
		/// <param name="e"></param>
		/// <returns></returns>
		protected abstract bool TrySearchTree(TryResolveEvent e);

		/// <summary>
		/// Generate the pre-loader script.
		/// </summary>
		protected abstract void GeneratePreloadScript();

		/// <summary>
		/// Report a search argument that could not be resolved.
		/// </summary>
		/// <param name="searchargument"></param>
		protected abstract void ReportNotFound(string searchargument);

		/// <summary>
		/// Process a resolution request.
		/// </summary>
		/// <param name="e"></param>
		protected abstract void ProcessTryResolve(TryResolveEvent e);

		/// <summary>
		/// Trace message (debug builds only).
		/// </summary>
		/// <param name="message"></param>
		/// <param name="data"></param>
		[System.Diagnostics.Conditional("DEBUG")]
		protected void Trace(string message, params object[] data) { }

		/// <summary>
		/// Trace message if condition holds (debug builds only).
		/// </summary>
		/// <param name="condition"></param>
		/// <param name="message"></param>
		/// <param name="data"></param>
		[System.Diagnostics.Conditional("DEBUG")]
		protected void Trace(bool condition, string message, params object[] data)
		{
			// The single-condition overload is empty, so only this overload produces debug output;
			// both are removed in non-DEBUG builds.
			if (condition)
				Log.CreateDebug().WithHeader("[{0,-30}] {1}", this, message).WithData(data).Submit();
		}

		/// <summary>
		/// Log warning.
		/// </summary>
		/// <param name="message"></param>
		/// <param name="data"></param>
		protected void Warning(string message, params object[] data)
		{
			// Unlike Trace, warnings are logged in every build.
			Warning(true, message, data);
		}

		/// <summary>
		/// Log warning if condition holds.
		/// </summary>
		/// <param name="condition"></param>
		/// <param name="message"></param>
		/// <param name="data"></param>
		protected void Warning(bool condition, string message, params object[] data)
		{
			if (condition)
				Log.CreateWarning().WithHeader(message).WithData(data).Submit();
		}

		/// <summary>
		/// Callback after a type entry was inserted.
		/// </summary>
		/// <param name="entry"></param>
		protected virtual void OnTypeInserted(TypeEntry entry) { }

		/// <summary>
		/// Abstract state machine type.
		/// </summary>
		protected abstract class ResolverState
		{
			/// <summary>
			/// Show state as string.
			/// </summary>
			/// <returns></returns>
			public override string ToString() => GetType().Name;
		}

		/// <summary>
		/// Initial state
		/// </summary>
		protected class Initial : ResolverState { }

		/// <summary>
		/// analyzing state 
		/// </summary>
		protected class Analyzing : ResolverState { }

		/// <summary>
		/// loading state
		/// </summary>
		protected class Loading : ResolverState { }

		/// <summary>
		/// applying phase
		/// </summary>
		protected class Applying : ResolverState { }

		/// <summary>
		/// ready state
		/// </summary>
		protected class Ready : ResolverState { }

		/// <summary>
		/// Events base class.
		/// </summary>
		protected abstract class ResolverEvent
		{
			/// <summary>
			/// Show as string.
			/// </summary>
			/// <returns></returns>
			public override string ToString() => GetType().Name;
		}

		/// <summary>
		/// Waitable event base class.
		/// </summary>
		protected abstract class ResolverWaitableEvent : WaitableEvent
		{
			/// <summary>
			/// Show as string.
			/// </summary>
			/// <returns></returns>
			public override string ToString() => GetType().Name;
		}

		/// <summary>
		/// Request parameters etc.
		/// </summary>
		protected class AnalyzeEvent : ResolverEvent { }

		/// <summary>
		/// Queued by the loading layer when the state becomes Loading.
		/// </summary>
		protected class LoadStartEvent : ResolverEvent { }

		/// <summary>
		/// Queued at the end of load start processing; moves Loading to Applying.
		/// </summary>
		protected class LoadCompleteEvent : ResolverEvent { }

		/// <summary>
		/// Waitable, so callers can block until the resolver reaches Ready.
		/// </summary>
		protected class PopulateEvent : ResolverWaitableEvent { }

		/// <summary>
		/// Apply stage.
		/// </summary>
		protected class ApplyCompleteEvent : ResolverEvent { }

		/// <summary>
		/// Event for the population of the resolver.
		/// </summary>
		protected class AssemblyLoadedEvent : ResolverEvent
		{
			/// <summary>
			/// Source assembly
			/// </summary>
			public readonly Assembly Assembly;

			/// <summary>
			/// Initialize instance.
			/// </summary>
			/// <param name="assembly"></param>
			public AssemblyLoadedEvent(Assembly assembly) { this.Assembly = assembly; }

			/// <summary>
			/// Show as string with more information.
			/// </summary>
			/// <returns></returns>
			public override string ToString() => base.ToString() + "(" + this.Assembly.GetName().Name + ")";
		}

		/// <summary>
		/// Event for requesting a resolution.
		/// </summary>
		protected class TryResolveEvent : ResolverWaitableEvent
		{
			/// <summary>
			/// Resolver string
			/// </summary>
			public readonly string Suffix;

			/// <summary>
			/// Types found in cache.
			/// </summary>
			public readonly IEnumerable<Type> Types;

			/// <summary>
			/// Result of processing the query.
			/// </summary>
			public Type Result;

			/// <summary>
			/// Initialize instance.
			/// </summary>
			/// <param name="suffix"></param>
			/// <param name="types"></param>
			public TryResolveEvent(string suffix, IEnumerable<Type> types)
			{
				this.Suffix = suffix;
				this.Types = types;
			}
		}

		/// <summary>
		/// Waitable request whose Result is filled in by the handler before completion.
		/// </summary>
		protected class AllTypesEvent : ResolverWaitableEvent
		{
			public IEnumerable<Type> Result;
		}

		/// <summary>
		/// Cache lookup delegaate.
		/// </summary>
		/// <param name="suffix"></param>
		/// <returns></returns>
		public delegate IEnumerable<Type> CacheLookupMethod(string suffix);

		/// <summary>
		/// Create instances of all concrete classes registered with
		/// a factory interface.
		/// </summary>
		public delegate void RegisterFactoriesMethod();

		/// <summary>
		/// Callback after assembly has been loaded.
		/// </summary>
		/// <param name="assembly"></param>
		protected abstract void ProcessAssembly(Assembly assembly);

		/// <summary>
		/// Abstract qualified name entry.
		/// </summary>
		protected abstract class TypeEntry
		{
			/// <summary>
			/// True if this object denotes an interface.
			/// </summary>
			public abstract bool IsInterface { get; }

			/// <summary>
			/// True if this type is pure abstract (full abstract class).
			/// </summary>
			public abstract bool IsAbstract { get; }

			/// <summary>
			/// True if concrete type which has (over its inheritance chain) an abstract
			/// base class. (Opposite of partial type.)
			/// </summary>
			public abstract bool IsClass { get; }

			/// <summary>
			/// Name parts of fully qualified name.
			/// </summary>
			public abstract IEnumerable<string> NameParts { get; }

			/// <summary>
			/// Runtime type of denoted type.
			/// </summary>
			public abstract System.Type RuntimeType { get; }

			/// <summary>
			/// Assembly-qualified name of denoted type.
			/// </summary>
			public abstract string AssemblyQualifiedName { get; }
		}

		/// <summary>
		/// Assemblies that were analyzed for caching relevant types.
		/// </summary>
		public abstract IEnumerable<Assembly> AssembliesAnalyzed
		{
			// Implementations return the assemblies analyzed so far.
			get;
		}

		/// <summary>
		/// Type cache.
		/// </summary>
		protected abstract TypeCacheBase TypeCache
		{
			// A null cache means IsTypeCacheInUse is false.
			get;
		}
	}
}
