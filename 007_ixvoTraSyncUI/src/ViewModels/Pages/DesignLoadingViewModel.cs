/*
 * A LoadingViewModel with null services and IsLoading turned off.
 */
namespace ixvoTra.Sync.UI.ViewModels.Pages
{
    internal class DesignLoadingViewModel : LoadingViewModel
    {
        public DesignLoadingViewModel() : base(null!, null!, null!, null!)
        {
            IsLoading = false;
        }
    }
}
