/*
 * Holds the interface, method, handle and an ordered queue of argument or result values for one
 * key-store call. Set appends to the end and Get takes from the front, so values must be read in
 * the order they were written. Get also converts serializer output, such as boxed longs and object
 * lists, into the requested type.
 */
#nullable enable

using System.Collections.Generic;
using System;

namespace Security.Serialization
{
	public abstract class ServiceMessage
	{
		public Type InterfaceType;
        public string MethodName;
        public string Handle;

		public List<object> Elements = new List<object>();

		public void Set(object o) { Elements.Add(o); }

		public T Get<T>()
		{
			T rvalue;
			// An empty element list throws here, so reading more values than were set fails.
			object element = Elements[0];
			Elements.RemoveAt(0);

			if (element == null)
			{
				rvalue = default(T);
			}
			else if (typeof(T).IsEnum)
			{
				// Enums arrive from the serializer as boxed long INTEGER values; for example, a
				// stored 3 becomes the enum member whose value is 3.
				rvalue = (T)Enum.ToObject(typeof(T), (long)element);
			}
			else if (element is T)
			{
				rvalue = (T)element;
			}
			else if (typeof(T).IsArray) 
			{
				var etype = typeof(T).GetElementType();
				// A deserialized SET_OF is a List<object>, not T. It is therefore rebuilt element
				// by element into a typed array, such as Key[] rather than object[], so the cast
				// succeeds.
				rvalue = (T)GetArray(etype, (IEnumerable<object>)element);
			}
			else
			{
				throw new ArgumentException("E2173-28: unable to process type [" + typeof(T).FullName + "].");
			}

			return rvalue;
		}

		private object GetArray(Type etype, IEnumerable<object> collection)
		{
			Type arrayType = typeof(System.Collections.Generic.List<>).MakeGenericType(new Type[] { etype });
			System.Collections.IList ilist = (System.Collections.IList)Activator.CreateInstance(arrayType);

			foreach (var o in collection)
			{
				// A null element in the collection is added as it is.
				if (o == null || etype.IsAssignableFrom(o.GetType()))
				{
					ilist.Add(o);
				}
				else
				{
					throw new ArgumentException("E2173-35: collection element [" + o + "] is not assignable to [" + etype + "].");
				}
			}

			return new System.Collections.ArrayList(ilist).ToArray(etype);
		}
	}
}
