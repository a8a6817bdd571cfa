/*
 * Converts UTC instants to the local hour and calendar date at a fixed UTC+5 offset.
 */
namespace LandeVio.Application;

public static class TajikistanTime
{
    public const int UtcOffsetHours = 5;

    public static readonly TimeSpan UtcOffset = TimeSpan.FromHours(UtcOffsetHours);

    public static int LocalHour(DateTimeOffset utc) =>
        utc.ToOffset(UtcOffset).Hour;

    /// <summary>
    /// The date can move forward: 20:30 UTC is 01:30 local on the next day.
    /// </summary>
    public static DateOnly LocalDate(DateTimeOffset utc) =>
        DateOnly.FromDateTime(utc.ToOffset(UtcOffset).Date);
}
