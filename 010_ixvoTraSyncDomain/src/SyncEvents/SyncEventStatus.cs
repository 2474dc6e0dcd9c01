/*
 * Outcome of a sync event; values start at 1, so zero matches neither.
 */
namespace ixvoTra.Sync.Domain.SyncEvents;

public enum SyncEventStatus
{
    Success = 1,
    Failure = 2
}
