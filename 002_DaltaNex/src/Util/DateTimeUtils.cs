/*
 * Converts a date to the local time of a country code and formats it as a short day, month and
 * year for people to read.
 */
using System;

namespace DaltaNex.Util {
    public static class DateTimeUtils {
        public static DateTime LocaliseDateTime(DateTime dateTime, string countryCode) {
            // Each branch first takes the input to UTC, so a value of Local or Unspecified kind is
            // read as machine-local time before conversion.
            switch (countryCode) {
                case "AU":
                    try {
                        return TimeZoneInfo.ConvertTimeFromUtc(dateTime.ToUniversalTime(),
                            TimeZoneInfo.FindSystemTimeZoneById("Australia/Sydney"));
                    }
                    catch (TimeZoneNotFoundException) {
                        // Falls back to the Windows zone name when the IANA id is not found on the
                        // host.
                        return TimeZoneInfo.ConvertTimeFromUtc(dateTime.ToUniversalTime(),
                            TimeZoneInfo.FindSystemTimeZoneById("Australian Eastern Standard Time"));
                    }
                case "NZ":
                    try {
                        return TimeZoneInfo.ConvertTimeFromUtc(dateTime.ToUniversalTime(),
                            TimeZoneInfo.FindSystemTimeZoneById("Pacific/Auckland"));
                    }
                    catch (TimeZoneNotFoundException) {
                        // Same fallback as for Australia, using the Windows name for New Zealand.
                        return TimeZoneInfo.ConvertTimeFromUtc(dateTime.ToUniversalTime(),
                            TimeZoneInfo.FindSystemTimeZoneById("New Zealand Standard Time"));
                    }
                // UK and every other code get the UTC value with no further zone conversion.
                case "UK":
                default:
                    return dateTime.ToUniversalTime();
            }
        }

        public static string DefaultHumanFormat = "d MMM yyyy";

        /// <summary>
        /// Gives the day without a leading zero, the abbreviated month name and a four-digit year,
        /// in the current culture.
        /// </summary>
        public static string HumaniseDateTime(DateTime dateTime, string countryCode) =>
            LocaliseDateTime(dateTime, countryCode).ToString("d MMM yyyy");
    }
}
