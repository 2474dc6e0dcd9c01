/*
 * Fills a message item with a fixed sample path and subject, without a storage id.
 */
namespace ixvoTra.Sync.UI.ViewModels.Micro;

internal class DesignMessageItemViewModel : MessageItemViewModel
{
    public DesignMessageItemViewModel()
    {
        Path = @"C:\Windows\System23";
        Subject = "subject";
    }
}
