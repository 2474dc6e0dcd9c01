namespace ixvoTra.Sync.Application.Hubs.Models;

/// <summary>
/// A query the hub relays: the payload and the identities of the user who asked for it.
/// </summary>
public class HubQuery<T>
{
    public T Value { get; set; }

    public HubRequestor Requestor { get; set; }
}

/// <summary>
/// The requesting user; Acl holds the identity ids the user's results are filtered by.
/// </summary>
public class HubRequestor
{
    public IReadOnlyList<string> Acl { get; set; }
}
