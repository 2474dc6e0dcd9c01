/*
 * String-keyed map from each user entry to its effective Egnyte permissions.
 */
namespace ixvoTra.Sync.Storages.Providers.Egnyte.Permissions
{
    public class EgnyteUserPermissions : Dictionary<string, EgnyteEffectivePermissions>
    {
        
    }
}
