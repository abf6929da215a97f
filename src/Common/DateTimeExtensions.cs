using System;
using System.Collections.Generic;

namespace velvoVel.Common
{
    public static class DateTimeExtensions
    {
        /// <summary>
        /// "TRUE" when the date is one of the holidays, "FALSE" when not, "ERROR" when it cannot tell.
        /// </summary>
        public static string isHoliday(this DateTime date, List<DateTime> holidays)
        {
            if (holidays == null)
                return "ERROR";
            return holidays.Exists(h => h.Date == date.Date) ? "TRUE" : "FALSE";
        }
    }
}
