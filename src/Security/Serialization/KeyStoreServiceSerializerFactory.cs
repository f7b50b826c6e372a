using Common;
using Security.Foundation;
using Security.Interfaces;
using Security.Interfaces.Factory;
using System;
using System.Reflection.Emit;

namespace Security.Serialization
{
	/// <summary>
	/// Factory methods and registration helpers for building key store service proxy and stub types.
	/// </summary>
	public static class KeyStoreServiceSerializerFactory
	{
		#region types
		private class LazyType:Lazy<Type>
		{
			public LazyType(Func<Type> func):base(func) { }
		}
		private class GeneratedTypeMap:System.Collections.Generic.Dictionary<Type, LazyType> { }
		#endregion
		#region commgen
		/// <summary>
		/// The generator is looked up from ObjectFactory on first use, not when the type is loaded.
		/// </summary>
		private static readonly Lazy<IKeyStoreSerializationCodeGenerator> _generator = new Lazy<IKeyStoreSerializationCodeGenerator>(() => Common.ObjectFactory.GetService<IKeyStoreSerializationCodeGenerator>());
		private static IKeyStoreSerializationCodeGenerator Generator
		{ get { return _generator.Value; } }

		private static readonly GeneratedTypeMap _proxies = new GeneratedTypeMap();
		private static readonly GeneratedTypeMap _stubs = new GeneratedTypeMap();
		#endregion
		#region proxies
		public static object CreateProxy(IRemotePrincipalTerminal terminal, string handle, System.Type iftype)
		{
			LazyType triple;
			// The lock guards only the map. The type is built later through Lazy, whose default
			// mode runs the builder once even when several threads ask for the same interface at
			// the same time.
			lock (_proxies)
			{
				// look for existing
				if (!_proxies.TryGetValue(iftype, out triple))
				{
					triple = new LazyType(()=>BuildProxy(iftype));
					_proxies.Add(iftype, triple);
				}
			}
			var type = triple.Value;
			
			// Generated proxy types must have a (IRemotePrincipalTerminal, string) constructor, as
			// KeyStoreServiceClientProxy does.
			return Activator.CreateInstance(type, new object[] { terminal, handle });
		}
		#endregion
		#region stubs
		/// <summary>
		/// Get the server stub type for operations over the specified interface type.
		/// </summary>
		/// <param name="iftype">Service interface to get the stub type for.</param>
		public static System.Type GetStubType(System.Type iftype)
		{
			// Unlike proxies, stub types are not cached in this class; each call goes to the
			// generator.
			return KeyStoreServiceSerializerFactory.Generator.GetStub(iftype);
		}
		/// <summary>
		/// Create a server stub for operations over the the interface type.
		/// </summary>
		public static KeyStoreServiceServerStub CreateStub(IServiceProvider sp, System.Type itf)
		{
			// The generated stub type must derive from KeyStoreServiceServerStub and accept an
			// IServiceProvider, or the cast or Activator throws.
			return (KeyStoreServiceServerStub)Activator.CreateInstance(GetStubType(itf), new object[] { sp });
		}
		#endregion
		#region shared
		private static System.Type BuildProxy(System.Type iftype)
		{
			return Generator.GetProxy(iftype);
		}
		#endregion
	}
}
