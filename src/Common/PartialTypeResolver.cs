/*
 * Static front end over one shared TypeResolver0Z instance, resolving a type from a name suffix
 * optionally followed by '+'-separated nested type names. Resolve matches the outer part through
 * TryResolve, which logs each outcome when class tracing is enabled for this type. It then looks
 * up each nested name among public and non-public nested types and throws TypeResolverException on
 * the first miss. The remaining members pass straight through to the resolver.
 */
using Common.Exceptions;
using Common.Implementation.TypeResolver;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Common
{
	public static class PartialTypeResolver
	{
		static readonly TypeResolver0Z _resolver = new TypeResolver0Z();


		public static bool IsTypeCacheInUse => _resolver.IsTypeCacheInUse;


		public static bool Verbose => ClassTrace.IsTraceEnabled(typeof(PartialTypeResolver));


		public static void Populate(bool wait) => _resolver.Populate(wait: wait);


		public static Type Resolve(string argument, IEnumerable<Type> types = null)
		{
			Type type;

			// A null argument throws before any lookup.
			string suffix = argument ?? throw new ArgumentNullException(nameof(argument));
			// For example, "Outer+Inner+Leaf" resolves "Outer" first, then finds Inner inside it
			// and Leaf inside Inner.
			var elements = suffix.Split('+');
			var outerSuffix = elements.First();

			if( TryResolve(outerSuffix, types, out type) == false )
			{
				throw new TypeResolverException("E2059-08: PTR suffix " + argument.Quote(QuoteFormat.SingleQuoteEscapeDuplicate) + " was not matched with a type.");
			}

			foreach( var nestedTypeName in elements.Skip(1) )
			{
				if( (null == (type = type.GetNestedType(nestedTypeName, System.Reflection.BindingFlags.Public|System.Reflection.BindingFlags.NonPublic))) )
				{
					throw new TypeResolverException("E2632-06: PTR nested type " + argument.Quote(QuoteFormat.SingleQuoteEscapeDuplicate) + " does not exist.");
				}
			}

			return type;
		}


		public static IEnumerable<System.Reflection.Assembly> GetAssemblies ()
		{
			return _resolver.AssembliesAnalyzed;
		}


		public static bool TryResolve(string suffix, IEnumerable<Type> types, out Type type)
		{
			var result = _resolver.TryResolve(suffix, types, out type);


			// Successful lookups are logged at Debug severity and failures at Warning, with an
			// empty type name on failure.
			if( Verbose )
			{
				Log.CreateDebug()
					.WithSeverity(result ? LogSeverity.Debug : LogSeverity.Warning)
					.WithHeader("M3344-04: PTR [{0}] -> [{1}]", suffix, type?.FullName)
					.Submit();
			}


			return result;
		}


		public static IEnumerable<Type> GetAllTypes ()
		{
			return _resolver.GetAllTypes();
		}
	}
}
