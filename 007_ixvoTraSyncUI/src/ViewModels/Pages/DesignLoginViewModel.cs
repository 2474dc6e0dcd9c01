/*
 * A LoginViewModel built with null for all six dependencies.
 */
namespace ixvoTra.Sync.UI.ViewModels.Pages
{
    internal class DesignLoginViewModel : LoginViewModel
    {
        public DesignLoginViewModel() : base(null!, null!, null!, null!, null!, null!)
        {
        }
    }
}
