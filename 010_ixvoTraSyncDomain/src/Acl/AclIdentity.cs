/*
 * Immutable record of one access-list identity: a required ID, an optional name and email, and its
 * permission levels.
 */
namespace ixvoTra.Sync.Domain.Acl;

public sealed class AclIdentity
{
    public AclIdentity(
        string id,
        string? name = null,
        string? email = null,
        IReadOnlyList<string>? permissionLevels = null)
    {
        Id = id;
        Name = name;
        Email = email;
        // Null levels become an empty list, so readers of PermissionLevels never need a null
        // check.
        PermissionLevels = permissionLevels ?? [];
    }

    public string Id { get; }
    public string? Name { get; }
    public string? Email { get; }

    public IReadOnlyList<string> PermissionLevels { get; }
}
