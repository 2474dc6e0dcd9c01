/*
 * Exposes the settable current page view model that page switching targets.
 */
using ixvoTra.Sync.UI.ViewModels.Pages;

namespace ixvoTra.Sync.UI.ViewModels;

public interface IPageHoster
{
    IPageViewModel CurrentPage { get; set; }
}
