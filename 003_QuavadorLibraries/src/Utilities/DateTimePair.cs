using System;

namespace Quavador.Libraries.Utilities
{
    /// <summary>
    /// A range of two date/times, as read by DateTimeEx.Between.
    /// </summary>
    public class DateTimePair
    {
        public DateTime From { get; set; }
        public DateTime To { get; set; }
    }
}
