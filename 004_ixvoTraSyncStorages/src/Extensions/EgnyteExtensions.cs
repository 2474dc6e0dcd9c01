/*
 * Turns an Egnyte effective-permission value into a label for display.
 */
using ixvoTra.Sync.Storages.Providers.Egnyte.Permissions;

namespace ixvoTra.Sync.Storages.Extensions;

public static class EgnyteExtensions
{
    public static string ToDisplayName(this EgnyteEffectivePermissions permission)
    {
        // Most members map to their own names through nameof, so renaming an enum member changes
        // its label. Only ViewerOnly gets a spaced label, and values outside the list fall back to
        // ToString.
        return permission switch
        {
            EgnyteEffectivePermissions.None => nameof(EgnyteEffectivePermissions.None),
            EgnyteEffectivePermissions.Nav => nameof(EgnyteEffectivePermissions.Nav),
            EgnyteEffectivePermissions.ViewerOnly => "Viewer Only",
            EgnyteEffectivePermissions.Viewer => nameof(EgnyteEffectivePermissions.Viewer),
            EgnyteEffectivePermissions.Editor => nameof(EgnyteEffectivePermissions.Editor),
            EgnyteEffectivePermissions.Full => nameof(EgnyteEffectivePermissions.Full),
            EgnyteEffectivePermissions.Owner => nameof(EgnyteEffectivePermissions.Owner),
            _ => permission.ToString()
        };
    }
}
