namespace CollectDiagnostic.Common
{
    public static class UserTimezone
    {
        // A wall-clock time of the time zone, as UTC.
        public static DateTime GetUtcTime(DateTime dateTime, string timeZoneId) =>
            TimeZoneInfo.ConvertTimeToUtc(DateTime.SpecifyKind(dateTime, DateTimeKind.Unspecified), TimeZoneInfo.FindSystemTimeZoneById(timeZoneId));

        // A UTC time as the wall-clock time of the time zone.
        public static DateTime GetLocalDateTime(DateTime utcDateTime, string timeZoneId) =>
            TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(utcDateTime, DateTimeKind.Utc), TimeZoneInfo.FindSystemTimeZoneById(timeZoneId));
    }
}
