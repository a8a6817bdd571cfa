/*
 * Supplies the system's current UTC time through IClock.
 */
namespace LandeVio.Application;

public sealed class SystemClock : IClock
{
    public DateTimeOffset UtcNow => DateTimeOffset.UtcNow;
}
