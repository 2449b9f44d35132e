// Stand-in for the maker's base library (ETS.Base): extension methods on arrays and sequences.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace ETS.Extensions
{
    /// <summary>
    /// Helpers on arrays and sequences.
    /// </summary>
    public static class CollectionExtensions
    {
        /// <summary>
        /// True when the array has no elements.
        /// </summary>
        public static bool IsEmpty<T>(this T[] array)
        {
            return array.Length == 0;
        }

        /// <summary>
        /// Runs the action on each element, in order.
        /// </summary>
        public static void ForEach<T>(this IEnumerable<T> source, Action<T> action)
        {
            foreach (T item in source)
            {
                action(item);
            }
        }

        /// <summary>
        /// A new ObservableCollection holding each element converted, in order.
        /// </summary>
        public static ObservableCollection<TOut> ToObservableCollectionConvert<TIn, TOut>(this IEnumerable<TIn> source, Func<TIn, TOut> convert)
        {
            return new ObservableCollection<TOut>(source.Select(convert));
        }
    }
}
