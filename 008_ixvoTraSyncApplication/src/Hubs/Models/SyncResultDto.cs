namespace ixvoTra.Sync.Application.Hubs.Models;

/// <summary>
/// A hub reply: the value, or the error codes that tell why there is none.
/// </summary>
public class SyncResultDto<T>(T value)
{
    public T Value { get; set; } = value;

    public IReadOnlyList<string> ErrorCodes { get; set; } = [];
}
