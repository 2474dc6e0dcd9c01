/*
 * Stores two converter instances in this view's resources under string keys for lookup by key.
 */
using Avalonia.Controls;
using ixvoTra.Sync.UI.Converters;
namespace ixvoTra.Sync.UI.Views.Pages;
public partial class LocationItemInfoView : UserControl
{
    private void AddConverterResources()
    {
        // Indexer assignment replaces any entry already stored under the same key.
        Resources["AclIdentityChangeStatusToColorConverter"] = new AclIdentityChangeStatusToColorConverter();
        Resources["NotNullConverter"] = new NotNullConverter();
    }
}
