/*
 * Builds predicates over a value's runtime type: ExactType excludes subclasses, ClassType and
 * ClassTypes accept them, and MatchAny accepts everything.
 */
using System;
using System.Linq;
using System.Reflection;



namespace Common
{
	public class PredicateFactory
	{
		public static Predicate MatchAny()
		{
			return new Predicate(r => true);
		}

		public static Predicate ExactType(Type type)
		{
			return new Predicate(r => r.GetType() == type);
		}

		public static Predicate ClassType(Type type)
		{
			return new Predicate(r => type.IsAssignableFrom(r.GetType()));
		}

		public static Predicate ClassTypes(params Type[] types)
		{
			return new Predicate(r => types.Any(t => t.IsAssignableFrom(r.GetType())));
		}
	}
}
