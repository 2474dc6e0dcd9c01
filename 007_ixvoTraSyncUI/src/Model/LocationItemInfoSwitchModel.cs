/*
 * Switch model that carries the LocationItemViewModel whose details should be shown.
 */
using ixvoTra.Sync.UI.ViewModels.Micro;

namespace ixvoTra.Sync.UI.Model;

internal class LocationItemInfoSwitchModel : ISwitchModel
{
    public LocationItemInfoSwitchModel(LocationItemViewModel locationItemViewModel)
    {
        LocationItemViewModel = locationItemViewModel;
    }

    public LocationItemViewModel LocationItemViewModel { get; }
}
