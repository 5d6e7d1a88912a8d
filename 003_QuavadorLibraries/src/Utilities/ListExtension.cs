namespace Quavador.Libraries.Utilities
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Text;

    /// <summary>
    /// List and CSV helpers used to build value lists, including SQL IN-clause lists.
    /// </summary>
    public static class ListExtension
    {
        /// <summary>
        /// Moves the element at index count-1 to the front; elements after count-1 stay where they
        /// are.
        /// </summary>
        private static void RotateRight<T>(IList<T> sequence, int count)
        {
            var tmp = sequence[count - 1];
            sequence.RemoveAt(count - 1);
            sequence.Insert(0, tmp);
        }

        /// <summary>
        /// Heap-style generator yielding count! orderings of the first count elements. It yields
        /// the same list instance each time and mutates it in place, so callers must copy each
        /// result before the next MoveNext.
        /// </summary>
        public static IEnumerable<IList<T>> Permutate<T>(IList<T> sequence, int count)
        {
            if (count == 1)
            {
                yield return sequence;
            }
            else
            {
                for (int i = 0; i < count; i++)
                {
                    foreach (var perm in Permutate(sequence, count - 1))
                    {
                        yield return perm;
                    }

                    // After count rotations the prefix is back in its original order, which the
                    // outer levels rely on.
                    RotateRight(sequence, count);
                }
            }
        }

        /// <summary>
        /// Uses Contains, so each add costs O(n), and duplicates follow T's Equals.
        /// </summary>
        public static bool AddOnceToList<T>(this List<T> theList, T id)
        {
            if (!theList.Contains(id))
            {
                theList.Add(id);
                return true;
            }

            return false;
        }

        public static void AddRange<T>(this IList<T> list, params T[] range)
        {
            foreach (var item in range)
            {
                list.Add(item);
            }
        }

        /// <summary>
        /// Converts a list to a string representing a CSV list of the inner T object ToString() representation.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="list">The generic List.</param>
        /// <param name="sqlFormat">if set to <c>true</c> a format that is suitable for a WHERE SQL clause.</param>
        /// <returns></returns>
        public static string ToCsvString<T>(this List<T> list, bool sqlFormat)
        {
            return ListExtension.ToCsvString((ICollection)list, sqlFormat);
        }

        /// <summary>
        /// Converts a list to a string representing a CSV list of the inner T object ToString() representation.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="list">The generic List.</param>
        /// <returns></returns>
        public static string ToCsvString<T>(this List<T> list)
        {
            return ListExtension.ToCsvString((ICollection)list);
        }

        /// <summary>
        /// Converts a list to a string representing a CSV list of the inner T object ToString() representation.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="list">The generic List.</param>
        /// <param name="separator">The separator character.</param>
        /// <returns></returns>
        public static string ToCsvString<T>(this List<T> list, char separator)
        {
            return ListExtension.ToCsvString(list, false, separator);
        }

        /// <summary>
        /// Converts an ArrayList to a string representing a CSV list of the inner T object ToString() representation.
        /// </summary>
        /// <param name="list">The generic ArrayList.</param>
        /// <returns></returns>
        public static string ToCsvString(this ArrayList list)
        {
            return ListExtension.ToCsvString((ICollection)list);
        }

        /// <summary>
        /// Converts a collection to a string representing a CSV list of the inner object ToString() representation.
        /// </summary>
        /// <param name="whereInList">The collection to convert.</param>
        /// <returns></returns>
        public static string ToCsvString(ICollection whereInList)
        {
            return ListExtension.ToCsvString(whereInList, true);
        }

        /// <summary>
        /// Converts a collection to a string representing a CSV list of the inner object ToString() representation.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="whereInList">The collection to convert.</param>
        /// <returns></returns>
        public static string ToCsvString<T>(this ICollection<T> whereInList)
        {
            return ListExtension.ToCsvString((ICollection)whereInList, true);
        }

        /// <summary>
        /// Converts a collection to a string representing a CSV list of the inner object ToString() representation.
        /// </summary>
        /// <param name="whereInList">The collection to convert.</param>
        /// <param name="sqlFormat">if set to <c>true</c> a format that is suitable for a WHERE SQL clause.</param>
        /// <returns></returns>
        public static string ToCsvString(ICollection whereInList, bool sqlFormat)
        {
            return ListExtension.ToCsvString(whereInList, sqlFormat, ',');
        }

        /// <summary>
        /// Converts a collection to a string representing a CSV list of the inner object ToString() representation.
        /// </summary>
        /// <param name="whereInList">The collection to convert.</param>
        /// <param name="sqlFormat">if set to <c>true</c> a format that is suitable for a WHERE SQL clause.</param>
        /// <param name="separator">The separator character.</param>
        /// <returns></returns>
        public static string ToCsvString(ICollection whereInList, bool sqlFormat, char separator)
        {
            // The empty case returns early because the trailing-separator removal below would fail
            // on an empty builder.
            if (whereInList.Count == 0)
            {
                return string.Empty;
            }

            var sb = new StringBuilder();
            foreach (var id in whereInList)
            {
                // With sqlFormat, strings, chars and Guids are quoted with embedded quotes
                // doubled, and are always followed by ',' whatever the separator. Example:
                // {"a","b'c",1} gives 'a','b''c',1.
                if (sqlFormat && (id is string || id is char || id is Guid))
                {
                    sb.AppendFormat("'{0}',", id.ToString().Replace("'", "''"));
                }
                else
                {
                    sb.Append(id);
                    sb.Append(separator);
                }
            }

            // Drops the single trailing separator left by the loop.
            sb.Remove(sb.Length - 1, 1);
            return sb.ToString();
        }

        /// <summary>
        /// Converts a CSV list to an existing List of T.
        /// </summary>
        /// <typeparam name="T">The type of the T.</typeparam>
        /// <param name="list">The list.</param>
        /// <param name="csvList">The CSV list.</param>
        /// <returns></returns>
        public static List<T> FromCsvString<T>(this List<T> list, string csvList)
        {
            // A null csvList throws here. Whitespace-only input leaves the list unchanged.
            if (string.IsNullOrEmpty(csvList.Trim()))
            {
                return list;
            }

            // Only int and string targets are filled; for any other T the items are silently
            // skipped. A non-numeric item throws from Convert.ToInt32, after earlier items were
            // already added.
            foreach (string item in csvList.Split(','))
            {
                if (typeof(int) == typeof(T))
                {
                    list.Add((T)(object)Convert.ToInt32(item));
                }
                else if (typeof(string) == typeof(T))
                {
                    list.Add((T)(object)item);
                }
            }

            return list;
        }

        /// <summary>
        /// Used for eliminating duplicates, returning processed elements in order.
        /// </summary>
        /// <typeparam name="TSource"></typeparam>
        /// <typeparam name="TKey"></typeparam>
        /// <param name="list"></param>
        /// <param name="keySelector"></param>
        /// <returns></returns>
        public static IEnumerable<TSource> DistinctBy<TSource, TKey>(this List<TSource> list, Func<TSource, TKey> keySelector)
        {
            // Lazy: keys are evaluated while enumerating, and the first element with each key
            // wins.
            var seenKeys = new HashSet<TKey>();
            foreach (var element in list)
            {
                if (seenKeys.Add(keySelector(element)))
                {
                    yield return element;
                }
            }
        }
    }
}
