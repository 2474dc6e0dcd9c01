/*
 * A named page with a hook that receives switch data.
 */
using ixvoTra.Sync.UI.Model;

namespace ixvoTra.Sync.UI.ViewModels.Pages;

public interface IPageViewModel
{
    public string Name { get; }
    
    public void OnPageSwitch(ISwitchModel switchModel);
}
