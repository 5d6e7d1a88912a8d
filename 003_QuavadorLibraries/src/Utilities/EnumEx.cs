/*
 * Returns every value of an enum type as a list, rejecting structs such as int, which the generic
 * constraint still admits.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Quavador.Libraries.Utilities
{
    public class EnumEx
    {
        public static List<T> ConvertToList<T>() where T : struct, IConvertible
        {
            if (typeof(T).IsEnum)
            {
                // Values come sorted by underlying number; aliased names sharing a value each
                // appear.
                return Enum.GetValues(typeof(T)).Cast<T>().ToList();
            }

            throw new InvalidCastException("T is not an enum.");
        }
    }
}
