// Stand-in for the maker's base library (ETS.Base): enum helpers.
using System;
using System.Collections.Generic;
using System.Linq;

namespace ETS.Base.Utils
{
    /// <summary>
    /// Converts between enum values and their names.
    /// </summary>
    public static class EnumUtils
    {
        /// <summary>
        /// Parses a member name, ignoring case; a number parses too, so "1" gives StopBits.One.
        /// Throws when the text is neither.
        /// </summary>
        public static T ToEnum<T>(string value) where T : struct
        {
            return (T)Enum.Parse(typeof(T), value, true);
        }

        /// <summary>
        /// The member names of the enum, in declaration order.
        /// </summary>
        public static List<string> ToStrings<T>() where T : struct
        {
            return Enum.GetNames(typeof(T)).ToList();
        }
    }
}
