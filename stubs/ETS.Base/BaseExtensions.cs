// Stand-in for the maker's base library (ETS.Base): general extension methods.
using System.Collections.Generic;

namespace ETS.Base.Extensions
{
    /// <summary>
    /// Small helpers on any object, strings, integers and dictionaries.
    /// </summary>
    /// <remarks>
    /// Callers use IsNull and Exists both as extension methods (x.IsNull()) and, through
    /// "using static", as plain calls (IsNull(x)). "using static" brings extension methods in only
    /// as extensions, so each of the two also has a generic plain overload for the simple-name
    /// form. The generic parameter keeps its signature apart from the extension's.
    /// </remarks>
    public static class BaseExtensions
    {
        /// <summary>
        /// True when the object is null.
        /// </summary>
        public static bool IsNull(this object o)
        {
            return o == null;
        }

        /// <summary>
        /// True when the object is null; the plain-call form of IsNull.
        /// </summary>
        public static bool IsNull<T>(T o)
        {
            return o == null;
        }

        /// <summary>
        /// True when the object is not null.
        /// </summary>
        public static bool IsNotNull(this object o)
        {
            return o != null;
        }

        /// <summary>
        /// True when the object is not null.
        /// </summary>
        public static bool Exists(this object o)
        {
            return o != null;
        }

        /// <summary>
        /// True when the object is not null; the plain-call form of Exists.
        /// </summary>
        public static bool Exists<T>(T o)
        {
            return o != null;
        }

        /// <summary>
        /// True when both refer to the same object.
        /// </summary>
        public static bool IsSame(this object o, object other)
        {
            return ReferenceEquals(o, other);
        }

        /// <summary>
        /// True when the text is not null, empty or only white space.
        /// </summary>
        public static bool IsValid(this string s)
        {
            return !string.IsNullOrWhiteSpace(s);
        }

        /// <summary>
        /// True when the value is not zero.
        /// </summary>
        public static bool ToBool(this int value)
        {
            return value != 0;
        }

        /// <summary>
        /// Does nothing; marks a value, such as a caught exception, as deliberately unused.
        /// </summary>
        public static void Noop(this object o)
        {
        }

        /// <summary>
        /// Copies every pair of source into target; a key already in target gets the source value.
        /// </summary>
        public static void AddRange<TKey, TValue>(this IDictionary<TKey, TValue> target, IDictionary<TKey, TValue> source)
        {
            foreach (KeyValuePair<TKey, TValue> pair in source)
            {
                target[pair.Key] = pair.Value;
            }
        }
    }
}
