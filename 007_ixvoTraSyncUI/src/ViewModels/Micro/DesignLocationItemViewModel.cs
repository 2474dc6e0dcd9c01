/*
 * Fills a location item with a fixed sample path, with no services injected.
 */
namespace ixvoTra.Sync.UI.ViewModels.Micro;

internal class DesignLocationItemViewModel : LocationItemViewModel
{
    public DesignLocationItemViewModel()
    {
        DisplayPath = @"C:\Windows\System23";
    }
}
