/*
 * TryBeginAsync takes a provider name and an event id and answers with a bool whether that event
 * may begin.
 */
namespace LandeVio.Application.Billing;

public interface IProcessedEventLog
{
    Task<bool> TryBeginAsync(string provider, string eventId, CancellationToken cancellationToken);
}
