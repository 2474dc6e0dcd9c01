using Avalonia.Threading;
using ixvoTra.Sync.UI.Model;
using ixvoTra.Sync.UI.ViewModels;
using ixvoTra.Sync.UI.ViewModels.Pages;
using Microsoft.Extensions.DependencyInjection;

namespace ixvoTra.Sync.UI.Services;

/// <summary>
/// Resolves the page view model from the container, hands it the switch model and makes it the
/// hoster's current page. Switches asked for off the UI thread are posted to it.
/// </summary>
internal class PageSwitcherService : IPageSwitcherService
{
    private readonly IServiceProvider serviceProvider;
    private IPageHoster? pageHoster;

    public PageSwitcherService(IServiceProvider serviceProvider)
    {
        this.serviceProvider = serviceProvider;
    }

    public void Register(IPageHoster pageHoster)
    {
        this.pageHoster = pageHoster;
    }

    public void SwitchPage<T>(ISwitchModel? switchModel = null) where T : IPageViewModel
    {
        if (Dispatcher.UIThread.CheckAccess())
        {
            Switch<T>(switchModel);
        }
        else
        {
            Dispatcher.UIThread.Post(() => Switch<T>(switchModel));
        }
    }

    private void Switch<T>(ISwitchModel? switchModel) where T : IPageViewModel
    {
        if (pageHoster is null)
        {
            throw new InvalidOperationException("No page hoster is registered");
        }

        T page = serviceProvider.GetRequiredService<T>();
        page.OnPageSwitch(switchModel!);
        pageHoster.CurrentPage = page;
    }
}
