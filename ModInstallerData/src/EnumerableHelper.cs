/*
 * Returns each repeated value once, in order of first appearance, using the type's default
 * equality.
 */
using System.Collections.Generic;
using System.Linq;

namespace ModInstallerData {
    public static class EnumerableHelper {
        public static List<T> DuplicatesToList<T>(this IEnumerable<T> source) {
            return source.GroupBy(x => x).Where(g => g.Count() > 1).Select(g => g.Key).ToList();
        }
    }
}
