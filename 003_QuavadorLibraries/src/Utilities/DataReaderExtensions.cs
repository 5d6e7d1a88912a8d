using System;
using System.Data;
using System.Linq;

namespace Quavador.Libraries.Utilities
{
    public static class DataReaderExtensions
    {
        /// <summary>
        /// Returns default value for any value that is null or DBNull
        /// Used to automatically de-null values
        /// </summary>
        /// <typeparam name="T">Type to be returned</typeparam>
        /// <param name="row">DataRow being read from</param>
        /// <param name="fieldName">Field to read from and retrieve the value</param>
        /// <returns>Value from the field or default of T if null</returns>
        public static T GetValueOrDefault<T>(this IDataRecord row, string fieldName)
        {
            // An unknown field name fails in GetOrdinal rather than producing a default value.
            int i = row.GetOrdinal(fieldName);
            return GetValueOrDefault<T>(row,i);
        }
        /// <summary>
        /// Returns default value for any value that is null or DBNull
        /// Used to automatically de-null values
        /// </summary>
        /// <typeparam name="T">Type to be returned</typeparam>
        /// <param name="row">DataRow being read from</param>
        /// <param name="ordinal">Ordinal value of the field to be read</param>
        /// <returns>Value from the field or default of T if null</returns>
        public static T GetValueOrDefault<T>(this IDataRecord row, int ordinal)
        {
            T value;
            // Non-enum values are unboxed by a direct cast, so T must match the stored type
            // exactly. For example, an int column read as long throws InvalidCastException. Enums
            // go through SConvert.ToType instead.
            if (row.IsDBNull(ordinal))
                value = default(T);
            else if(typeof(T).IsEnum)
                value = SConvert.ToType(row.GetValue(ordinal), default(T));
            else
                value = (T)row.GetValue(ordinal);
            return value;

        }
    }
}
