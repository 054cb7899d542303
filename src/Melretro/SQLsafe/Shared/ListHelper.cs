using System;
using System.Collections.Generic;

namespace Melretro.SQLsafe.Shared {
    public static class ListHelper {
        /// <summary>
        /// Returns the first item that matches, or the default value when none does.
        /// </summary>
        public static T Find<T>(IEnumerable<T> items, Predicate<T> match) {
            foreach (T item in items) {
                if (match(item)) {
                    return item;
                }
            }
            return default(T);
        }

        /// <summary>
        /// Returns the items that match, in order.
        /// </summary>
        public static IEnumerable<T> Filter<T>(IEnumerable<T> items, Predicate<T> match) {
            List<T> matches = new List<T>();
            foreach (T item in items) {
                if (match(item)) {
                    matches.Add(item);
                }
            }
            return matches;
        }
    }
}
