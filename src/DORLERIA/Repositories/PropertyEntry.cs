/*
 * Produces the value of a manager property for a repository locator and security context, calling
 * Getter either on every request or once per cache key. When IsShared is set, GetInstance looks up
 * or adds a CacheEntry under a lock on _cache, keyed by user name and location. Each entry holds a
 * Lazy task, so Getter runs once per key even when callers race. Clear hands all entries to a
 * DisposalContext and empties the cache, so the next call builds fresh instances.
 */
using Common;
using System;
using System.Collections.Generic;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Security.Context;

namespace DORLERIA.Repositories
{
	/// <summary>
	/// Encapsulates an <see cref="IRepositoryManager"/> property that may take a
	/// <see cref="IRepositoryLocator"/> and creates a new instance per (optional)
	/// unique repository.
	/// </summary>
	internal class PropertyEntry
	{
		#region Nested Types

		private class CacheEntry : IDisposable
		{
			#region Instance

			/// <summary>
			/// Lazy uses its default thread-safe mode, so CreateInstance runs at most once and
			/// every caller shares one Task. That includes a faulted Task, which stays cached until
			/// Clear.
			/// </summary>
			private Lazy<Task<object>> _factory;

			public IRepositoryLocator Repository { get; }

			public ISecurityContext Security { get; }

			public PropertyEntry Property { get; }

			public Task<object> Instance => _factory.Value;

			public CacheEntry(PropertyEntry p, IRepositoryLocator r, ISecurityContext s)
            {
				Property = p;
				Repository = r;
				Security = s;
				_factory = new Lazy<Task<object>>(this.CreateInstance);
            }

			private Task<object> CreateInstance()
            {
				return Property.Getter(Repository, Security);
            }

            public void Dispose()
			{
				// Only a task that has already finished without fault is inspected; a pending or
				// failed task is left alone.
				if (_factory.IsValueCreated && _factory.Value.IsCompleted && !_factory.Value.IsFaulted && _factory.Value.Result is IDisposable disposable)
				{
					disposable.Dispose();
				}
			}

			#endregion
		}

		#endregion

		#region Instance

		private readonly Dictionary<string, CacheEntry> _cache;

		public Type Type { get; }

		public string Name { get; }

		protected Func<IRepositoryLocator, ISecurityContext, Task<object>> Getter { get; }

		public bool IsShared { get; }

		public PropertyEntry(Type type, string name, Func<IRepositoryLocator, ISecurityContext, Task<object>> getter, bool isshared = false)
		{
			this.Type = type;
			this.Name = name;
			this.Getter = getter;
			this.IsShared = isshared;
			this._cache = new Dictionary<string, CacheEntry>();
		}

		#endregion

		#region Traits

		protected bool Verbose => RepositoryManager.Verbose;

		#endregion

		#region Methods

		public override string ToString() => this.GetType().Name + "(" + this.Name + ")";

		private void Trace(bool condition, string message)
		{
			if (condition)
			{
				Log.CreateDebug().WithHeader("[{0,-30}] {1}", this, message).Submit();
			}
		}

		#endregion

		#region Operations

		public Task<object> GetInstance(IRepositoryLocator r, ISecurityContext s)
		{
			if (this.IsShared)
			{
				CacheEntry entry;
				lock (_cache)
				{
					string key = this.DeriveCacheKey(r, s);
					if (!_cache.TryGetValue(key, out entry))
					{
						entry = new CacheEntry(this, r, s);
						_cache.Add(key, entry);
						this.Trace(this.Verbose, "M4554-12: cache entry created.");
					}
				}
				// Read outside the lock, since Lazy itself guarantees a single creation.
				return entry.Instance;
			}
			else
			{
				// Unshared properties call Getter on every request and cache nothing.
				return this.Getter(r, s);
			}
		}

		public void Clear()
		{
			using (DisposalContext context = new DisposalContext(true))
			{
				lock (_cache)
				{
					if (0 < _cache.Count)
					{
						context.AddDisposal(_cache.Values);
						_cache.Clear();
					}
				}
			}
		}

		private string DeriveCacheKey(IRepositoryLocator r, ISecurityContext s)
		{
			// Example: user name u and location L give the key u@L.
			return s.UserName + "@" + r.Location;
		}

		#endregion
	}
}
