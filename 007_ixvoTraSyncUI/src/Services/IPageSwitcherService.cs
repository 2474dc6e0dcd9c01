/*
 * Contract for registering a page host and switching its current page by view-model type.
 */
using ixvoTra.Sync.UI.Model;
using ixvoTra.Sync.UI.ViewModels;
using ixvoTra.Sync.UI.ViewModels.Pages;

namespace ixvoTra.Sync.UI.Services;

public interface IPageSwitcherService
{
    void Register(IPageHoster pageHoster);
    
    void SwitchPage<T>(ISwitchModel? switchModel = null) where T : IPageViewModel;
}
