/*
 * Fills the message list with four identical sample items, each with a path and a subject. It uses
 * the protected parameterless base constructor, so no searcher, service provider or page switcher
 * is needed and no search or body-load pipeline is set up.
 */
using ixvoTra.Sync.UI.ViewModels.Micro;

namespace ixvoTra.Sync.UI.ViewModels.Pages;

internal class DesignMessageSearchViewModel : MessageSearchViewModel
{
    public DesignMessageSearchViewModel()
    {
        Messages.Add(new DesignMessageItemViewModel
        {
            Path     = "Message",
            Subject  = "Subject to search",
        });
        Messages.Add(new DesignMessageItemViewModel
        {
            Path    = "Message",
            Subject = "Subject to search",
        });
        Messages.Add(new DesignMessageItemViewModel
        {
            Path    = "Message",
            Subject = "Subject to search",
        });
        Messages.Add(new DesignMessageItemViewModel
        {
            Path    = "Message",
            Subject = "Subject to search",
        });
    }
}
