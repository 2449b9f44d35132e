// Stand-in for the maker's base library (ETS.Base): reflection helpers.
using System;
using System.Linq.Expressions;

namespace ETS.Base.Utils
{
    /// <summary>
    /// Reads member names from expressions, so names are checked by the compiler.
    /// </summary>
    public static class ReflectionUtils
    {
        /// <summary>
        /// The name of the member the expression reads: () => sp.PortName gives "PortName".
        /// </summary>
        public static string GetPropertyName<T>(Expression<Func<T>> expression)
        {
            return ((MemberExpression)expression.Body).Member.Name;
        }
    }
}
