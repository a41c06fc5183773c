namespace Jalsavo.SeltaVex.Helpers;

using System;
using System.Collections.Generic;
using System.Globalization;

/// <summary>
/// DateTime helper docs
/// </summary>
public static class DateTimeHelper
{
    /// <summary>
    /// Converts a DateTime to a DateTimeOffset, treating an unspecified kind as local time.
    /// </summary>
    /// <param name="dateTime">The DateTime to convert</param>
    public static DateTimeOffset ConvertToDateTimeOffset(this System.DateTime dateTime)
    {
        // A Local or Utc kind keeps its offset, while Unspecified is read as local time, so the
        // result depends on the machine's time zone.
        return (dateTime.Kind == System.DateTimeKind.Unspecified
            ? new System.DateTimeOffset(System.DateTime.SpecifyKind(dateTime,
                System.DateTimeKind.Local))
            : new System.DateTimeOffset(dateTime));
    }

    /// <summary>
    /// Converts a DateTime to UTC string format.
    /// </summary>
    /// <param name="dateTimeOffset">The DateTimeOffset to convert</param>
    public static string ToUtcString(this System.DateTimeOffset dateTimeOffset)
    {
        // The literal Z is valid only because the value is converted to UTC first; HH gives a
        // 24-hour clock.
        return dateTimeOffset.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Converts a DateTime to UTC string format.
    /// </summary>
    /// <param name="dateTimeOffset">The DateTimeOffset to convert</param>
    public static string ToUtcString(this System.DateTime dateTimeOffset)
    {
        // DateTime.ToUniversalTime treats an Unspecified kind as local, and a Utc kind passes
        // through unchanged.
        return dateTimeOffset.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Converts a DateTimeOffset to UTC string format.
    /// </summary>
    /// <param name="dateTimeOffset">The DateTime to convert</param>
    public static string ToUtcStringWithMilliseconds(this System.DateTimeOffset dateTimeOffset)
    {
        return dateTimeOffset.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Converts a DateTimeOffset to UTC string format.
    /// </summary>
    /// <param name="dateTimeOffset">The DateTime to convert</param>
    public static string ToUtcStringWithMilliseconds(this System.DateTime dateTimeOffset)
    {
        // fff is truncated rather than rounded, so 12.3456 seconds prints as 12.345.
        return dateTimeOffset.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Relative readable DateTime
    /// </summary>
    /// <param name="span">The TimeSpan to convert</param>
    public static string ToReadableString(this System.TimeSpan span)
    {
        var parts = new List<string>();

        // Handle years (approximate, 365 days per year)
        var totalDays = span.Days;
        // span.Days is the whole-day part, so years use 365-day blocks and 800 days reads "2
        // years, 70 days".
        var years = totalDays / 365;
        var remainingDays = totalDays % 365;

        if (years > 0)
        {
            parts.Add($"{years} year{(years != 1 ? "s" : "")}");
        }

        if (remainingDays > 0)
        {
            parts.Add($"{remainingDays} day{(remainingDays != 1 ? "s" : "")}");
        }

        // A negative span yields negative components that fail every > 0 check, so it prints "0
        // seconds".
        if (span.Hours > 0)
        {
            parts.Add($"{span.Hours} hour{(span.Hours != 1 ? "s" : "")}");
        }

        if (span.Minutes > 0)
        {
            parts.Add($"{span.Minutes} minute{(span.Minutes != 1 ? "s" : "")}");
        }

        if (span.Seconds > 0)
        {
            parts.Add($"{span.Seconds} second{(span.Seconds != 1 ? "s" : "")}");
        }

        // Zero components are left out, so 1 day and 5 seconds reads "1 day, 5 seconds", and
        // anything under one second reads "0 seconds".
        return parts.Count > 0 ? string.Join(", ", parts) : "0 seconds";
    }
}
