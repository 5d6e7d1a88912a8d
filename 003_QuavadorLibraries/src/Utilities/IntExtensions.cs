/*
 * Builds a Guid from an int and an optional short, with all other fields zero. For example, 5
 * gives 00000005-0000-0000-0000-000000000000.
 */
using System;

namespace Quavador.Libraries.Utilities
{
    public static class IntExtensions
    {
        public static Guid ToGuid(this int source, short secondByte = 0)
        {
            return new Guid(source, secondByte, 0, 0, 0, 0, 0, 0, 0, 0, 0);
        }
    }
}
