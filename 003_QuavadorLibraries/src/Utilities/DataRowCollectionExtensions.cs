using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
namespace Quavador.Libraries.Utilities
{
    public  static class DataRowCollectionExtensions
    {
        /// <summary>
        /// Unlike the other methods here, a null source throws NullReferenceException.
        /// </summary>
        public static bool Any(this DataRowCollection source)
        {
            return source.Count > 0;
        }

        /// <summary>
        /// Extension method for determining if any items is
        /// satisfies a given condition.
        /// </summary>
        /// <param name="source"></param>
        /// <param name="searchPredicate"></param>
        /// <returns></returns>
        public static bool Any(this DataRowCollection source, Func<DataRow, bool> searchPredicate)
        {
            if (source == null) return false;

            // OfType turns the non-generic collection into IEnumerable<DataRow> for LINQ.
            // Evaluation stops at the first match.
            return source.OfType<DataRow>().Any(searchPredicate);
        }

        /// <summary> Returns the rows matching the predicate, or all rows if none is given </summary>
        /// <param name="source"></param>
        /// <param name="searchPredicate"></param>
        /// <returns></returns>
        public static List<DataRow> Where(this DataRowCollection source, Func<DataRow, bool> searchPredicate = null)
        {
            if (source == null)
                return new List<DataRow>();

            if (searchPredicate == null)
                return source.OfType<DataRow>().ToList();
            else
                return source.OfType<DataRow>().Where(searchPredicate).ToList();
        }
        /// <summary>
        /// Extension method to retrieve a DataRow from a DataRowCollection.
        /// Allows specification of a lambda predicate to filter the list of records
        /// returned.
        /// 
        /// The method guards against null lists and returns null.
        /// </summary>
        /// <param name="source">Source DataRowCollection that is to be searched</param>
        /// <param name="searchPredicate">
        /// A predicate that determines a matching record.
        /// </param>
        /// <returns></returns>
        public static DataRow FirstOrDefault(this DataRowCollection source,
                                             Func<DataRow, bool> searchPredicate)
        {
            // source.Any() binds to the extension above. A null source and an empty collection
            // both return null.
            if (source == null || !source.Any())
                return null;

            // A null predicate reaches Enumerable.FirstOrDefault, which throws
            // ArgumentNullException.
            return source.OfType<DataRow>().FirstOrDefault(searchPredicate);
        }

        /// <summary>
        /// Retrieves the first DataRow available.
        /// If no rows are present returns null
        /// </summary>
        /// <param name="source">Source DataRow collection</param>
        /// <returns>null if there is no row</returns>
        public static DataRow FirstOrDefault(this DataRowCollection source)
        {
            // The always-true predicate makes this return the first row.
            return source.FirstOrDefault(m => true);
        }
    }
}
