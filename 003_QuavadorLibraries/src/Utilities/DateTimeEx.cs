#pragma warning disable 1591
namespace Quavador.Libraries.Utilities
{
    using System;
    using System.Globalization;
    using System.Linq;

    /// <summary>
    /// Extension functions for <see cref="DateTime"/>
    /// </summary>
    public static class DateTimeEx
    {
        // Some constant values
        public static readonly DateTime NullDate = new DateTime(5555);
        /// <summary>
        /// SQL Server datetime cannot store dates before 1753-01-01; values are clamped to this
        /// date when written to the database.
        /// </summary>
        public static readonly DateTime SqlMinDate = new DateTime(1753, 1, 1);
        /// <summary>
        /// Time-only values use 1900-01-01 for times before midnight and 1900-01-02 for times after
        /// midnight within a shift.
        /// </summary>
        public static readonly DateTime LowDate1 = new DateTime(1900, 1, 1);
        public static readonly DateTime LowDate2 = new DateTime(1900, 1, 2);
        private static GregorianCalendar _calendar = new GregorianCalendar();
        /// <summary>
        /// Week numbers use FirstFourDayWeek with Monday, independent of StartOfWeek.
        /// </summary>
        private static CalendarWeekRule _calendarRule = CalendarWeekRule.FirstFourDayWeek;
        private static DayOfWeek _firstDayofWeek = DayOfWeek.Monday;
        public const string DateFormatNow = "NOW";
        public const string DateFormatToday = "TODAY";
        /// <summary>
        /// Day-of-week number (0 = Sunday) used by FirstOfWeek and IsFirstOfWeek. It is mutable and
        /// process-wide.
        /// </summary>
        public static int StartOfWeek = 0;

        /// <summary>
        ///  Returns the greater of two DateTime values
        /// </summary>
        /// <param name="time1"></param>
        /// <param name="time2"></param>
        /// <returns></returns>
        public static DateTime Max(DateTime time1, DateTime time2)
        {
            return new DateTime(Math.Max(time1.Ticks, time2.Ticks));
        }

        public static DateTime Max(params DateTime[] dates)
        {
            return dates.Max();
        }

        public static TimeSpan Max(TimeSpan time1, TimeSpan time2)
        {
            return new TimeSpan(Math.Max(time1.Ticks, time2.Ticks));
        }

        public static DateTime Min(DateTime time1, DateTime time2)
        {
            return new DateTime(Math.Min(time1.Ticks, time2.Ticks));
        }

        public static DateTime Min(params DateTime[] dates)
        {
            return dates.Min();
        }

        public static TimeSpan Min(TimeSpan time1, TimeSpan time2)
        {
            return new TimeSpan(Math.Min(time1.Ticks, time2.Ticks));
        }

        /// <summary>
        /// Converts a date id (ticks) to the date without its time.
        /// </summary>
        public static DateTime GetDate(long dateId)
        {
            return new DateTime(dateId).Date;
        }

        public static long GetDateTicksWithoutTime(long dateId)
        {
            return GetDate(dateId).Ticks;
        }

        /// <summary>
        /// Converts a string to a date. The string may contain simple strings recognised to mean real dates.
        /// </summary>
        public static DateTime GetDate(string strDate)
        {
            // Prefix match, so "Nowhere" also returns the current time, and the "NOW" test runs
            // before "TODAY".
            if (strDate.StartsWith(DateTimeEx.DateFormatNow, StringComparison.OrdinalIgnoreCase))
            {
                return DateTime.Now;
            }
            else if (strDate.StartsWith(DateTimeEx.DateFormatToday, StringComparison.OrdinalIgnoreCase))
            {
                return DateTime.Now.Date;
            }

            DateTime result;
            try
            {
                result = DateTime.Parse(strDate, CultureInfo.InvariantCulture);
            }
            catch (Exception)
            {
                // Unparseable text gives the current time rather than an error; null throws before
                // this point.
                result = DateTime.Now;
            }

            return result;
        }

        public static DateTime GetDateExact(long dateId)
        {
            return new DateTime(dateId);
        }

        public static long GetDateId(this DateTime date)
        {
            return date.Date.Ticks;
        }

        public static long GetDateIdExact(this DateTime date)
        {
            return date.Ticks;
        }

        /// <summary>
        /// Gets the number of months between two dates.
        /// </summary>
        /// <param name="dateFrom">The start date.</param>
        /// <param name="dateTo">The stop date.</param>
        /// <returns></returns>
        public static int MonthsUntil(this DateTime dateFrom, DateTime dateTo)
        {
            // Counts calendar-month boundaries and ignores days. Example: Jan 31 to Feb 1 gives 1,
            // and Mar 1 to Mar 31 gives 0.
            return ((dateTo.Year - dateFrom.Year) * 12) - dateFrom.Month + dateTo.Month;
        }
        /// <summary>
        /// Gets the number of weeks between two dates.
        /// </summary>
        /// <param name="dateFrom">The start date.</param>
        /// <param name="dateTo">The stop date.</param>
        /// <returns></returns>
        public static int WeeksUntil(this DateTime dateFrom, DateTime dateTo)
        {
            // Counts week boundaries by StartOfWeek. The result is negative when dateTo is
            // earlier.
            return (((int)FirstOfWeek(dateTo.Date).Subtract(FirstOfWeek(dateFrom.Date)).TotalDays) / 7);
        }

        /// <summary>
        /// For a certain date, this method returns a new date for the month with the same day of the month.
        /// If the day number does not exist in the new month, then the last day of the new month is returned.
        /// </summary>
        public static DateTime SetSameDayOfMonth(this DateTime date, DateTime dayOfDate)
        {
            var day = dayOfDate.Day;
            // Any day from 28 on is treated as month-end. Example: a day of 28 applied to January
            // gives Jan 31.
            if (day >= 28)
            {
                return date.LastOfMonth();
            }
            else
            {
                return date.AddDays(day - date.Day);
            }
        }

        /// <summary>
        /// For a certain date, this method returns a new date in its year with the same day of the year.
        /// </summary>
        public static DateTime SetSameDayOfYear(this DateTime date, DateTime dayOfYearOfDate)
        {
            // Day 366 falls on the last day of a year without it.
            return date.AddDays(Math.Min(dayOfYearOfDate.DayOfYear, date.LastOfYear().DayOfYear) - date.DayOfYear);
        }

        public static DateTime SetSameDayOfWeek(this DateTime date, DateTime dayOfDate)
        {
            return date.AddDays(dayOfDate.WeekDay() - date.WeekDay());
        }

        /// <summary>
        /// Determines whether two dates are on the same day of the date,
        /// if months with less days are taken into account.
        /// </summary>
        public static bool IsSameDayOfMonth(this DateTime date, DateTime dayOfDate)
        {
            int day = dayOfDate.Day;
            if (day >= 28)
            {
                // With a day of 28 or later, only the last day of the month matches, so Feb 28
                // matches a 30th, but Jan 28 does not match a 28th.
                return (date.LastOfMonth().Day == date.Day);
            }
            return (day == date.Day);
        }

        public static int WeekNumber(this DateTime dt)
        {
            return _calendar.GetWeekOfYear(dt, _calendarRule, _firstDayofWeek);
        }

        public static bool IsFirstOfWeek(this DateTime dt)
        {
            return ((int)dt.DayOfWeek == StartOfWeek);
        }

        /// <summary>
        /// ISO-style numbering: Monday = 1 through Sunday = 7.
        /// </summary>
        public static int WeekDay(this DateTime dt)
        {
            int intdow = (int)dt.DayOfWeek;
            if (intdow == 0)
            {
                return 7;
            }

            return intdow;
        }

        /// <summary>
        /// Returns true if the date is on a saturday.
        /// </summary>
        public static bool IsSaturday(this DateTime date)
        {
            return (date.DayOfWeek == DayOfWeek.Saturday);
        }

        /// <summary>
        /// Returns true if the date is on a sunday.
        /// </summary>
        public static bool IsSunday(this DateTime date)
        {
            return (date.DayOfWeek == DayOfWeek.Sunday);
        }

        /// <summary>
        /// Returns true if the date is on saturday or sunday.
        /// </summary>
        public static bool IsWeekend(this DateTime date)
        {
            return (date.DayOfWeek == DayOfWeek.Saturday || date.DayOfWeek == DayOfWeek.Sunday);
        }

        /// <summary>
        /// Calculates the working days of the month that the date is contained within.
        /// </summary>
        /// <param name="date">The date.</param>
        /// <returns></returns>
        public static int WorkingDaysInMonth(this DateTime date)
        {
            var count = 0;
            // Loops until the month changes. Weekends are Saturday and Sunday only; holidays are
            // not counted out.
            for (var d = FirstOfMonth(date); d.Month == FirstOfMonth(date).Month; d = d.AddDays(1))
            {
                if (!d.IsWeekend())
                {
                    count += 1;
                }
            }

            return count;
        }

        /// <summary>
        /// Gets the first day of the year that the date is contained within.
        /// </summary>
        /// <param name="date">The date.</param>
        /// <returns></returns>
        public static DateTime FirstOfYear(this DateTime date)
        {
            return new DateTime(date.Year, 1, 1);
        }

        /// <summary>
        /// Gets the last day of the year that the date is contained within.
        /// </summary>
        /// <param name="date">The date.</param>
        /// <returns></returns>
        public static DateTime LastOfYear(this DateTime date)
        {
            return new DateTime(date.Year, 12, 31);
        }

        /// <summary>
        /// Gets the first day of the month that the date is contained within.
        /// </summary>
        /// <param name="date">The date.</param>
        /// <returns></returns>
        public static DateTime FirstOfMonth(this DateTime date)
        {
            return new DateTime(date.Year, date.Month, 1);
        }

        /// <summary>
        /// Gets the first day of the month that the nullable date is contained within. If the date is null, FirstOfMonth will return a date of 5555.
        /// </summary>
        /// <param name="date">The date.</param>
        /// <returns></returns>
        public static DateTime FirstOfMonth(this DateTime? date)
        {
            if (date.HasValue)
            {
                return date.Value.FirstOfMonth();
            }
            return NullDate;
        }

        /// <summary>
        /// Gets the last day of the month that the date is contained within.
        /// </summary>
        /// <param name="date">The date.</param>
        /// <returns></returns>
        public static DateTime LastOfMonth(this DateTime date)
        {
            return new DateTime(date.Year, date.Month, _calendar.GetDaysInMonth(date.Year, date.Month));
        }

        /// <summary>
        /// Adds numberOfMonths amount of months to the date and then returns the last day of month for that month.
        /// </summary>
        /// <param name="date">The date.</param>
        /// <param name="numberOfMonths">The number of months.</param>
        /// <returns></returns>
        public static DateTime AddMonths(this DateTime date, int numberOfMonths)
        {
            // This overload is hidden by DateTime.AddMonths for ordinary calls; it is reached only
            // through a static call on DateTimeEx.
            return date.AddMonths(numberOfMonths).LastOfMonth();
        }

        /// <summary>
        /// Gets the first day of the week that the date is contained within. The default start of week is Sunday.
        /// </summary>
        /// <param name="date">The date.</param>
        /// <returns></returns>
        public static DateTime FirstOfWeek(this DateTime date)
        {
            // Steps back at most 6 days. StartOfWeek must be 0 to 6, or the loop never ends.
            while ((int)date.DayOfWeek != DateTimeEx.StartOfWeek)
            {
                date = date.AddDays(-1);
            }

            return date;
        }

        /// <summary>
        /// Returns the Sunday on or after the date, treating Monday as the first day of the week.
        /// </summary>
        public static DateTime SundayInWeek(this DateTime date)
        {
            int offsetFromSunday = (int)date.DayOfWeek;
            if (offsetFromSunday == 0)
            {
                return date;
            }

            return date.AddDays(7 - offsetFromSunday);
        }
        
        /// <summary>
        /// Gets the last day of the week that the date is contained within. The default start of week is Sunday.
        /// </summary>
        /// <param name="date">The date.</param>
        /// <returns></returns>
        public static DateTime LastOfWeek(this DateTime date)
        {
            // Jumping 7 days ahead and back to the week start, minus one day, gives the day before
            // the next week start.
            return date.AddDays(7).FirstOfWeek().AddDays(-1);
        }

        public static string DateAsDbString(this DateTime date)
        {
            return date.DateAsSqlString(true);
        }

        public static string DateAsSqlString(this DateTime date, bool forDb, bool includeTime = false)
        {
            if (forDb)
            {
                string strFormat = includeTime ? "yyyyMMdd HH:mm" : "yyyyMMdd";
                // Dates before 1753 are raised to SqlMinDate so the database accepts them.
                return DateTimeEx.Max(DateTimeEx.SqlMinDate, date).ToString(strFormat, CultureInfo.InvariantCulture);
            }
            else
            {
                string strFormat = includeTime ? "yyyy/MM/dd HH:mm" : "yyyy/MM/dd";
                // Format strings use the current culture's date separator for '/', so the output
                // is not fixed to slashes.
                return date.ToString(strFormat);
            }
        }

        /// <summary>
        /// Converts a DateTime to the format appropriate for the database.
        /// </summary>
        public static object DateToDb(this DateTime date)
        {
            // NullDate is the marker for no date and is written as DBNull.
            if (date != DateTimeEx.NullDate)
            {
                return DateTimeEx.Max(DateTimeEx.SqlMinDate, date);
            }
            else
            {
                return DBNull.Value;
            }
        }

        public static DateTime SubtractDays(this DateTime date, double days)
        {
            return date.AddDays(-1 * days);
        }

        public static DateTime SubtractSeconds(this DateTime date, double seconds)
        {
            return date.AddSeconds(-1 * seconds);
        }

        /// <summary>
        /// Gets the absolute number of seconds between the date and the time component; for a time component
        /// of year 1900 only the time of day of the date is used.
        /// </summary>
        public static int TimeBetween(this DateTime date, DateTime timeComponent, bool thisIsOverMidnight)
        {
            double seconds;
            // For 1900 time values, only the time of day of date is compared, placed on day 1 or 2
            // depending on thisIsOverMidnight.
            if (timeComponent.Year == 1900)
            {
                seconds = date.StripDate(thisIsOverMidnight).Subtract(timeComponent).TotalSeconds;
            }
            else
            {
                seconds = date.Subtract(timeComponent).TotalSeconds;
            }

            // The cast truncates fractions of a second before Abs is applied.
            return Math.Abs((int)seconds);
        }

        public static bool Between(this DateTime date, DateTime from, DateTime to)
        {
            return date >= from && date <= to;
        }

        public static bool Between(this DateTime date, DateTimePair pair)
        {
            return date.Between(pair.From, pair.To);
        }

        /// <summary>
        /// Determines whether the specified date/time is between the two dates/times in the pair, ignoring date for date/times with year == 1900.
        /// </summary>
        /// <param name="dateTime">The date/time.</param>
        /// <param name="pair">The date/time pair.</param>
        /// <param name="thisIsAfterMidnight">if set to <c>true</c> [this is after midnight], otherwise [this is before midnight].</param>
        /// <returns>
        ///   <c>true</c> if [is between] [the specified date time]; otherwise, <c>false</c>.
        /// </returns>
        public static bool Between(this DateTime dateTime, DateTimePair pair, bool thisIsAfterMidnight)
        {
            // From > To if time over midnight. !! MUST APPLY TO BOTH FROM AND TO !!
            if (pair.From.Year == 1900)
            {
                // Time pairs use day 1 for before midnight and day 2 for after midnight. An
                // after-midnight time matches only if To is on day 2, and From is either on day 1
                // or no later.
                if (thisIsAfterMidnight)
                {
                    // To date must be after midnight
                    return (pair.To.Day == 2 && pair.To.TimeOfDay >= dateTime.TimeOfDay && (pair.From.Day == 1 || pair.From.TimeOfDay <= dateTime.TimeOfDay));
                }
                else
                {
                    // From date must be before midnight
                    if (pair.From.Day == 1 && pair.From.TimeOfDay <= dateTime.TimeOfDay)
                    {
                        // To minus 1900-01-01 counts a day-2 end as 24h plus its time, so any
                        // before-midnight time passes when the pair spans midnight.
                        return (pair.To.Subtract(DateTimeEx.LowDate1).Ticks >= dateTime.TimeOfDay.Ticks);
                    }

                    return false;
                }
            }
            else
            {
                return dateTime.Between(pair);
            }
        }
    

        public static DateTime AddTimeToDate(this DateTime dateTime, DateTime timeValue)
        {
            // If the plan's time is after midnight, the end date must be one day later than the start date
            if (timeValue.Day != 1)
            {
                // A time value on day 2 (after midnight) lands on the following calendar day.
                return dateTime.Add(timeValue.TimeOfDay).AddDays(1);
            }

            return dateTime.Add(timeValue.TimeOfDay);
        }

        public static DateTime StripDate(this DateTime dateTime, bool thisIsAfterMidnight)
        {
            if (thisIsAfterMidnight)
            {
                return DateTimeEx.LowDate2.Add(dateTime.TimeOfDay);
            }
            else
            {
                return DateTimeEx.LowDate1.Add(dateTime.TimeOfDay);
            }
        }

        /// <summary>
        /// Gets total seconds elapsed since day zero
        /// </summary>
        public static double TotalSeconds(this DateTime dt)
        {
            return dt.Subtract(DateTime.MinValue).TotalSeconds;
        }

        /// <summary>
        /// Converts integer total seconds to HH:mm, like 60 to 0:01.
        /// </summary>
        public static string ToHoursMinutes(int totalSeconds)
        {
            return DateTimeEx.ToHoursMinutes(TimeSpan.FromSeconds(totalSeconds), false);
        }

        /// <summary>
        /// Converts <see cref="TimeSpan"/> to HH:mm or HH(h):mm(m) string.
        /// </summary>
        public static string ToHoursMinutes(TimeSpan timeSpan, bool showhm)
        {
            // Hours are not wrapped at 24. Example: 93600 seconds gives "26:00", and -5400 seconds
            // gives "-1:30".
            if (timeSpan.Ticks < 0)
            {
                timeSpan = timeSpan.Negate();
                if(!showhm) return string.Format("-{0}:{1}", (int)timeSpan.TotalHours, timeSpan.Minutes.ToString("00"));
                else return string.Format("-{0}h{1}m", (int)timeSpan.TotalHours, timeSpan.Minutes.ToString("00"));
            }

            if (!showhm) return string.Format("{0}:{1}", (int)timeSpan.TotalHours, timeSpan.Minutes.ToString("00"));
            else return string.Format("{0}h{1}m", (int)timeSpan.TotalHours, timeSpan.Minutes.ToString("00"));
        }

        /// <summary>
        /// Converts string "HH:mm" to total seconds, like 0:01 to 60
        /// </summary>
        public static int ToSeconds(string time)
        {
            int seconds;
            try
            {
                if (time.IndexOf(':') >= 0)
                {
                    bool negative = time.Trim().StartsWith("-");
                    // The sign is captured first, then every '-' is removed, so "-1:30" gives
                    // -5400.
                    time = time.Replace("-", "");
                    string[] parts = time.Split(':');
                    int hours = (int)Math.Round(SConvert.ParseNumber(parts[0]), 0, MidpointRounding.AwayFromZero);
                    int minutes = (int)Math.Round(SConvert.ParseNumber(parts[1]), 0, MidpointRounding.AwayFromZero);
                    // Minutes outside 0 to 59 are dropped, not carried over: "1:75" gives 3600.
                    if(minutes < 0 || minutes > 59) minutes = 0;
                    seconds = hours * 3600 + (minutes * 60);
                    if (negative) seconds = -seconds;
                }
                else
                {
                    // Text without ':' is read as decimal hours. Example: "1,5" gives 5400.
                    seconds = DateTimeEx.RoundSeconds(time);
                }
            }
            catch
            {
                seconds = 0;
            }
            return seconds;
        }

        /// <summary>
        /// Converts string of decimal hours to seconds rounded to minutes. (7.5 hours => 27000).
        /// </summary>
        public static int RoundSeconds(string hoursString)
        {
            double hours = SConvert.ParseNumber(hoursString);
            // A sign of 0 makes the result 0 for zero input; the rounding works on the absolute
            // value.
            int sign = Math.Sign(hours);
            if (sign < 0) hours *= -1;
            return DateTimeEx.RoundSeconds(TimeSpan.FromHours(hours), sign);
        }

        /// <summary>
        /// Converts seconds to rounded seconds (7205 seconds => 7200 seconds).
        /// </summary>
        public static int RoundSeconds(int seconds)
        {
            int sign = Math.Sign(seconds);
            if (sign < 0) seconds *= -1;
            return DateTimeEx.RoundSeconds(TimeSpan.FromSeconds(seconds), sign);
        }

        /// <summary>
        /// Converts <see cref="TimeSpan"/> to rounded seconds (7 min 29 seconds => 420 seconds).
        /// </summary>
        public static int RoundSeconds(TimeSpan timesp, int sign)
        {
            int minutes = (int)timesp.TotalMinutes;
            int rounding = 0;
            // Half a minute rounds up. Example: 7 min 29 s gives 420, and 7 min 30 s gives 480.
            if (timesp.Seconds >= 30) rounding = 1;
            return ((minutes + rounding) * 60 * sign);
        }

        /// <summary>
        /// Converts DateTime to minutes since midnight, for Schedule timeline purposes.
        /// </summary>
        public static int ToMinutesFromMidnight(this DateTime dt)
        {
            // Rounds to the nearest minute with halves going up; 23:59:30 gives 1440.
            return Convert.ToInt32(Math.Round((dt - dt.Date).TotalMinutes, 0 ,MidpointRounding.AwayFromZero));
        }

        public static int GetAge(DateTime referenceDate, DateTime dateOfBirth)
        {
            // A birth date later than the reference date gives 0.
            var result = referenceDate.Year - dateOfBirth.Year;
            if (result < 0)
            {
                result = 0;
            }
            else if (dateOfBirth > referenceDate.AddYears(-result))
            {
                result -= 1;
            }

            return result;
        }
    }
}
#pragma warning restore 1591
