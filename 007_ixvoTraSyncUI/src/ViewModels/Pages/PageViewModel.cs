/*
 * Base for pages: each supplies a Name, and OnPageSwitch does nothing unless overridden.
 */
using ixvoTra.Sync.UI.Model;

namespace ixvoTra.Sync.UI.ViewModels.Pages;

internal abstract class PageViewModel : ViewModelBase, IPageViewModel
{
    public abstract string Name { get; }
    
    public virtual void OnPageSwitch(ISwitchModel? switchModel)
    {
    }
}
