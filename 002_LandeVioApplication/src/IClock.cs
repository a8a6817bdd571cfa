/*
 * Exposes the current UTC time through one property, so it can be replaced where a fixed time is
 * needed.
 */
namespace LandeVio.Application;

public interface IClock
{
    DateTimeOffset UtcNow { get; }
}
