/*
 * Decides whether a chosen date is a valid reporting date for a named period type.
 * ValidateSelectedDate maps each period label to a rule built from a month-end check and the two
 * helpers. LastOccurrenceOfDay finds a weekday's last date in a month, and IsFortnightDate tests a
 * 14-day cycle counted from a fixed anchor date. Labels are matched exactly and are
 * case-sensitive.
 */
using Mapster;

namespace iDeal.Api.Common.Utils
{
    public class HelperUtils
    {
        /// <summary>
        /// Validates the date based on the specified period type.
        /// </summary>
        /// <param name="dateTime">The date to validate.</param>
        /// <param name="periodType">The period type (e.g., "Quarterly", "Yearly", etc.).</param>
        /// <returns>True if the date matches the specified period type; otherwise, false.</returns>
        public static bool ValidateSelectedDate(DateTime dateTime, string periodType)
        {
            // A null or empty label, "NA" and "As An When" put no limit on the date, so any date
            // is accepted.
            if (string.IsNullOrEmpty(periodType) || periodType == "NA" || periodType == "As An When")
                return true;

            // The day is compared with the month's length, so in a leap year 29 February counts as
            // month-end and 28 February does not.
            bool isMonthEnd = dateTime.Day == DateTime.DaysInMonth(dateTime.Year, dateTime.Month);

            switch (periodType)
            {
                case "Daily":
                    return true;
                case "Weekly":
                    return dateTime.DayOfWeek == DayOfWeek.Friday;
                case "Fortnightly":
                    return IsFortnightDate(dateTime);
                case "Fortnightly + Monthly":
                    return IsFortnightDate(dateTime) || isMonthEnd;
                case "Half Monthly":
                    return dateTime.Day == 15 || isMonthEnd;
                case "Monthly":
                    return isMonthEnd;
                case "Last Friday Of Month":
                    // DateTime equality compares ticks only, so this matches only a midnight value
                    // that falls on the month's last Friday.
                    return dateTime == LastOccurrenceOfDay(dateTime, DayOfWeek.Friday);
                case "Quarterly":
                    // Months 3, 6, 9 and 12 pass, so 30 June is accepted and 31 May is not.
                    return isMonthEnd && dateTime.Month % 3 == 0;
                case "Half Yearly":
                    return isMonthEnd && (dateTime.Month == 3 || dateTime.Month == 9);
                case "Half Yearly(Calendar Year)":
                    return isMonthEnd && (dateTime.Month == 6 || dateTime.Month == 12);
                case "Yearly":
                    return isMonthEnd && dateTime.Month == 3;
                case "Yearly(Calendar Year)":
                    return isMonthEnd && dateTime.Month == 12;
                // Any label not listed above is rejected.
                default:
                    return false;
            }
        }

        public static DateTime LastOccurrenceOfDay(DateTime dt, DayOfWeek dow)
        {
            int days = DateTime.DaysInMonth(dt.Year, dt.Month);
            DateTime new_Dt = new DateTime(dt.Year, dt.Month, days, 0, 0, 0, DateTimeKind.Utc);
            // This starts at the month's last day and steps back at most six days; if the 31st is
            // a Sunday, it lands on the 29th.
            while (new_Dt.DayOfWeek != dow)
            {
                new_Dt = new_Dt.AddDays(-1);
            }
            return new_Dt;
        }


        public static bool IsFortnightDate(DateTime dt)
        {
            DateTime FnStart = new DateTime(2008, 1, 4, 0, 0, 0, DateTimeKind.Utc);
            // Convert.ToInt32 rounds TotalDays to the nearest whole number, so a time of day
            // shifts the count. A date 28 days after the anchor gives 28 % 14 == 0 and passes,
            // while one 30 days after gives 2 and goes on to the later checks.
            int diff = Convert.ToInt32((dt - FnStart).TotalDays);
            if (diff % 14 == 0)
                return true;

            //Added on 3/2/2013 to mark 31-mar as fn-date
            if (dt.Day == 31 && dt.Month == 3)
                return true;

            int days = DateTime.DaysInMonth(dt.Year, dt.Month);

            //Added on 29, nov, 2013 to replace using astb_providers.IsLastFnMonthly field
            if (dt.DayOfWeek == DayOfWeek.Friday && ((days - dt.Day) < 7))
                return true;
            return false;


        }

    }


}
