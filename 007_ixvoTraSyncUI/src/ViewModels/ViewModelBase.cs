/*
 * Base for view models, adding nothing to ObservableObject's change notification.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace ixvoTra.Sync.UI.ViewModels
{
    public class ViewModelBase : ObservableObject
    {
    }
}
