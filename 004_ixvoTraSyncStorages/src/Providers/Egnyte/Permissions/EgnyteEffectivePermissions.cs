/*
 * Egnyte permission levels; None is zero, so default(EgnyteEffectivePermissions) is None.
 */
using System.Text.Json.Serialization;

namespace ixvoTra.Sync.Storages.Providers.Egnyte.Permissions;

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum EgnyteEffectivePermissions
{
    None = 0,
    Nav = 1,
    ViewerOnly = 2,
    Viewer = 3,
    Editor = 4,
    Full = 5,
    Owner = 6
}
