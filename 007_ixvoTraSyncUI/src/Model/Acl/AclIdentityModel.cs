/*
 * Display model for one identity in an access list, holding its id, email, name, change status and
 * permission levels. It also knows the owner's identity id and the storage type, which change how
 * it reports the current user and picks a display name.
 */
using ixvoTra.Sync.Domain.Acl;
using ixvoTra.Sync.Shared.Storages;

namespace ixvoTra.Sync.UI.Model.Acl;

public class AclIdentityModel
{
    private const string EmptyPlaceholder = "-";
    private readonly string? ownerIdentityId;
    private readonly StorageType? storageType;

    public AclIdentityModel(string? ownerIdentityId = null, StorageType? storageType = null)
    {
        this.ownerIdentityId = ownerIdentityId;
        this.storageType = storageType;
        PermissionLevels = new HashSet<string>();
    }

    public string? Id { get; set; }
    public string? Email { get; set; }
    public string? Name { get; set; }
    public AclIdentityChangeStatus Status { get; set; }
    /// <summary>
    /// A HashSet, so the same permission level added twice is stored once.
    /// </summary>
    public HashSet<string> PermissionLevels { get; set; }

    public bool HasPermissionLevels => PermissionLevels.Count > 0;

    /// <summary>
    /// False whenever no owner id was given; otherwise the ids are compared without regard to case.
    /// </summary>
    public bool IsCurrentUser =>
        !string.IsNullOrWhiteSpace(ownerIdentityId) &&
        string.Equals(Id, ownerIdentityId, StringComparison.OrdinalIgnoreCase);

    public string DisplayId => !string.IsNullOrWhiteSpace(Id) ? Id : EmptyPlaceholder;

    public string DisplayName
    {
        get
        {
            // For OneDriveForBusiness a non-blank Name is preferred. With both email and name set,
            // such a storage shows the name, and other storage types show the email.
            if (storageType is StorageType.OneDriveForBusiness && !string.IsNullOrWhiteSpace(Name))
            {
                return Name;
            }

            // Falls back from Email to Name and then to "-", with blank strings counted as
            // missing.
            return !string.IsNullOrWhiteSpace(Email)
                ? Email
                : !string.IsNullOrWhiteSpace(Name)
                    ? Name
                    : EmptyPlaceholder;
        }
    }
}
