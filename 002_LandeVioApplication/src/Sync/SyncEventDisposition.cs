/*
 * How a sync event is handled: processed as new, retried after a failure, or skipped as already
 * processed.
 */
namespace LandeVio.Application.Sync;

public enum SyncEventDisposition
{
    ProcessNew,
    RetryFailed,
    SkipAlreadyProcessed
}
