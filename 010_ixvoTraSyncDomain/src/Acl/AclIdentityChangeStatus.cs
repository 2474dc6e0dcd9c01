/*
 * Change status of an identity in an access list; Unchanged is the zero default.
 */
namespace ixvoTra.Sync.Domain.Acl;

public enum AclIdentityChangeStatus
{
    Unchanged = 0,
    Added = 1,
    Deleted = 2
}
