/*
 * String-keyed map from each group entry to its effective Egnyte permissions.
 */
namespace ixvoTra.Sync.Storages.Providers.Egnyte.Permissions
{
    public class EgnyteGroupPermissions: Dictionary<string, EgnyteEffectivePermissions>
    {

    }
}
