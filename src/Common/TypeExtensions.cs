using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Common.Implementation;

namespace Common {
    /// <summary>
    /// Extension methods for lookup &amp; dereference of data-members via a <see cref="TypeDescriptor"/>.
    /// </summary>
    public static class TypeExtensions {
        /// <summary>
        /// Returns all <see cref="Type"/>s that are both defined in <paramref name="type"/>'s <see cref="Assembly"/>, and are either equal to <paramref name="type"/>, or are derived from it.
        /// </summary>
        /// <param name="type">The <see cref="Type"/> whose <see cref="Assembly"/> to match.</param>
        /// <returns>An enumable of all the requested <see cref="Type"/>s.</returns>
        public static IEnumerable<Type> GetDerivedTypesWithinAssembly(this Type type)
            => type.Assembly.GetTypes().Where(t => type.IsAssignableFrom(t));

        /// <summary>
        /// Returns all <see cref="Type"/>s that are both defined in <paramref name="type"/>'s <see cref="Assembly"/>, and are assignable to <paramref name="type"/>.
        /// </summary>
        /// <param name="type">The <see cref="Type"/> whose <see cref="Assembly"/> to match.</param>
        /// <returns>An enumable of all the requested <see cref="Type"/>s.</returns>
        public static IEnumerable<Type> GetDerivedInterfacesWithinAssembly(this Type type)
            => type.Assembly.GetTypes().Where(t => t.IsInterface && type.IsAssignableFrom(t));

        /// <summary>
        /// Returns all <see cref="Type"/>s that are both defined in the provided <paramref name="assembly"/>, and are derived from <paramref name="type"/>.
        /// </summary>
        /// <param name="type">The <see cref="Type"/> itself, and all the <see cref="Type"/> to return must be derived from.</param>
        /// <param name="assembly">The <see cref="Assembly"/> where to search for matching <see cref="Type"/>s.</param>
        /// <returns>An enumable of all the requested <see cref="Type"/>s.</returns>
        public static IEnumerable<Type> GetDerivedTypesWithinAssembly(this Type type, Assembly assembly)
            => assembly.GetTypes().Where(t => type.IsAssignableFrom(t))
            ;

        /// <summary>
        /// Return all the public data-member available in the provided <paramref name="type"/>.
        /// </summary>
        /// <param name="type">A <see cref="Type"/> where data-member are sought.</param>
        /// <returns>An enumerable of <see cref="FieldOrPropertyMember"/>.</returns>
        public static IEnumerable<FieldOrPropertyMember> GetDataMembers(this Type type) {
            // Without DeclaredOnly, inherited public members are included too. Methods, events,
            // constructors and nested types are skipped, so only properties and fields are
            // yielded, in whatever order GetMembers returns them.
            foreach (var member in type.GetMembers(BindingFlags.Instance | BindingFlags.Public)) {
                if (member is PropertyInfo pinfo) {
                    yield return new PropertyMember(pinfo);
                }
                else if (member is FieldInfo finfo) {
                    yield return new FieldMember(finfo);
                }
            }
        }

        /// <summary>
        /// Return all the public data-member in the provided <paramref name="argtype"/>, in declared-order: inherited members first, then local, and in the order the compiler emitted the data.
        /// </summary>
        /// <remarks>Requires that the <see cref="Type"/> was compiled in a single (and same) compiler invokation.</remarks>
        /// <param name="argtype">A <see cref="Type"/> where data-member are sought.</param>
        /// <returns>An enumerable of <see cref="FieldOrPropertyMember"/>.</returns>
        public static IEnumerable<FieldOrPropertyMember> GetDataMembersInDeclaredOrder(this Type argtype) {
            Type t;
            var hierarchy = new Stack<Type>();
            var sortedMembers = new List<FieldOrPropertyMember>();
            // DeclaredOnly makes each level of the hierarchy contribute only its own members.
            // Without it, inherited members would be added again for every derived level.
            var bindingFlags = BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly;

            t = argtype;
            // Pushes argtype first and then each base up to object. Stack enumerates the last push
            // first, so members of object come first and members of argtype come last.
            do {
                hierarchy.Push(t);
                t = t.BaseType;
            } while (null != t);

            foreach (var type in hierarchy) {
                // MetadataToken ordering is applied within one type at a time, so tokens are never
                // compared across levels of the hierarchy.
                foreach (var mbr in type.GetMembers(bindingFlags).OrderBy(m => m.MetadataToken)) {
                    if (mbr is PropertyInfo pinfo) {
                        sortedMembers.Add(new PropertyMember(pinfo));
                    }
                    else if (mbr is FieldInfo finfo) {
                        sortedMembers.Add(new FieldMember(finfo));
                    }
                }
            }

            // The list is fully built before returning, so this walk runs eagerly, unlike the lazy
            // iterator in GetDataMembers.
            return sortedMembers;
        }

        /// <summary>
        /// Creates a <see cref="FieldOrPropertyMember"/> from the given <see cref="MemberInfo"/>.
        /// </summary>
        /// <param name="member">The <see cref="MemberInfo"/> to wrap.</param>
        /// <returns>The resulting <see cref="FieldOrPropertyMember"/>.</returns>
        public static FieldOrPropertyMember CreateDataMember(this MemberInfo member) {
            // Only fields and properties can be wrapped; any other kind of member, such as a
            // method or event, throws below.
            if (member is FieldInfo finfo) {
                return new FieldMember(finfo);
            }
            else if (member is PropertyInfo pinfo) {
                return new PropertyMember(pinfo);
            }
            throw new ArgumentException($"E2239-01: cannot create a data-member from [{member}].");
        }

        /// <summary>
        /// Return the specified <paramref name="fieldOrPropertyName"/> from the provided <paramref name="type"/>.
        /// </summary>
        /// <param name="type">A <see cref="Type"/> where the data-member is sought.</param>
        /// <param name="fieldOrPropertyName">The case-insensitive name of the required data-member.</param>
        /// <returns>The requested <see cref="FieldOrPropertyMember"/>; throws <see cref="ArgumentException"/> if it could not be found.</returns>
        public static FieldOrPropertyMember GetDataMember(this Type type, string fieldOrPropertyName) {
            MemberInfo mbr;
            var mbrfinder = BindingFlags.Instance | BindingFlags.Public | BindingFlags.IgnoreCase;

            // With IgnoreCase, names that differ only by case can match several members, and the
            // first one returned is used. A name that matches only a method still reaches
            // CreateDataMember and throws there.
            if (null == (mbr = type.GetMember(fieldOrPropertyName, mbrfinder).FirstOrDefault())) {
                throw new ArgumentException($@"E2239-02: data member {fieldOrPropertyName.Quote(QuoteFormat.SingleQuoteEscapeDuplicate)} was not found on type [{type.FullName}].");
            }

            return CreateDataMember(mbr);
        }

        /// <summary>
        /// Return the specified <paramref name="fieldOrPropertyName"/> from the provided <paramref name="type"/>.
        /// </summary>
        /// <param name="type">A <see cref="Type"/> where the data-member is sought.</param>
        /// <param name="fieldOrPropertyName">The name of the required data-member.</param>
        /// <returns>The requested <see cref="FieldOrPropertyMember"/>, or <c>null</c> if it could not be found.</returns>
        public static FieldOrPropertyMember TryGetDataMember(this Type type, string fieldOrPropertyName) {
            // GetMember(string) uses the default public instance-and-static binding and matches
            // case-sensitively, unlike GetDataMember. A name that resolves to a non-data member
            // throws in CreateDataMember rather than yielding null.
            var mbr = type.GetMember(fieldOrPropertyName).FirstOrDefault();
            FieldOrPropertyMember r = (null == mbr) ? null : CreateDataMember(mbr);
            return r;
        }

        /// <summary>
        /// Creates an enumerable over the elements of the name of the <see cref="Type"/>, from left of the namespace to the right of the type name.
        /// </summary>
        /// <param name="type">The <see cref="Type"/> to enumerate the name of.</param>
        /// <returns>An enumerable of strings.</returns>
        public static IEnumerable<string> GetTypeNameElements(this Type type) {
            // For nested type Inner inside Outer in namespace A.B, this yields "A", "B", "Outer",
            // "Inner". Generic names keep the arity suffix that Type.Name carries, e.g. "List`1".
            IEnumerable<string> r = new string[] { type.Name };

            while (null != type.DeclaringType) {
                type = type.DeclaringType;
                r = (new string[] { type.Name }).Concat(r);
            }

            // After the loop, type is the outermost declaring type. Its Namespace is null for the
            // global namespace, and then only the type names are yielded.
            if (null != type.Namespace) {
                r = type.Namespace.Split('.').Concat(r);
            }

            return r;
        }

        /// <summary>
        /// Returns true when one type is derived from another.
        /// </summary>
        /// <param name="type">The type to test.</param>
        /// <param name="fromtype">The base type to determine the type is derived from.</param>
        /// <returns>Whether <paramref name="type"/> is derived from <paramref name="fromtype"/>.</returns>
        public static bool IsDerivedFrom(this Type type, Type fromtype) {
            // Only the BaseType chain is walked, so interfaces never match. A type counts as
            // derived from itself, and a null type gives false.
            for (; null != type; type = type.BaseType) {
                if (type == fromtype) return true;
            }
            return false;
        }
    }
}
