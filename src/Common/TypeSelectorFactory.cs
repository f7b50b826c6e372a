using System;
using System.Collections.Generic;
using System.Reflection;

namespace Common {
    /// <summary>
    /// Creates filter delegates for <see cref="Type"/>s of interest.
    /// </summary>
    public static class TypeSelectorFactory {
        /// <summary>
        /// Create a filter delegate to match the specified type.
        /// </summary>
        /// <param name="type">The <see cref="Type"/> to match.</param>
        /// <returns>A new delegate that matches the specified type.</returns>
        public static TypeSelector CreateExactMatch(Type type) {
            // Plain Type equality, so a derived type or an implementing type does not match.
            return delegate (Type t) { return t == type ; };
        }

        /// <summary>
        /// Create a filter delegate to match the class without regard to inheritance.
        /// </summary>
        /// <param name="type">The <see cref="Type"/> to match.</param>
        /// <returns>A new delegate that matches the specified type.</returns>
        public static TypeSelector CreateClassMatch(Type type) {
            // Matches the type itself and derived classes. When type is an interface, it also
            // matches implementors.
            return delegate (Type t) { return type.IsAssignableFrom(t); };
        }

        /// <summary>
        /// Create a filter delegate to match the class without regard to inheritance.
        /// </summary>
        /// <typeparam name="T">Any <see cref="Type"/> whatsoever.</typeparam>
        /// <returns>A new delegate that matches the required type.</returns>
        public static TypeSelector CreateClassMatch<T>() {
            return CreateClassMatch(typeof(T));
        }

        /// <summary>
        /// Create a filter delegate to match any of the classes without regard to inheritance.
        /// </summary>
        /// <param name="types">The <see cref="Type"/>s to match.</param>
        /// <returns>A new delegate that matches the specified types.</returns>
        public static TypeSelector CreateClassMatch(params Type[] types) {
            // Stops at the first assignable entry. An empty types array yields a selector that
            // never matches.
            return delegate(Type t) {
                foreach (var u in types) {
                    if (u.IsAssignableFrom(t)) return true;
                }
                return false;
            };
        }

        /// <summary>
        /// Create a filter delegate to match any of the exact types.
        /// </summary>
        /// <param name="type">The <see cref="Type"/>s to match.</param>
        /// <returns>A new delegate that matches the specified type.</returns>
        public static TypeSelector CreateExactMatch(params Type[] type) {
            // The set is built once, here, so later changes to the passed array do not affect the
            // selector. Duplicate entries collapse.
            var set = new HashSet<Type>(type);
            return delegate(Type t) { return set.Contains(t); };
        }
    }

}
