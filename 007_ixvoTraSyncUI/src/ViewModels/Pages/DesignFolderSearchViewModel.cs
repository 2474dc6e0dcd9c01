/*
 * Uses the protected constructor, so no search pipeline runs, and fills the list with two sample
 * folder items.
 */
using ixvoTra.Sync.UI.ViewModels.Micro;

namespace ixvoTra.Sync.UI.ViewModels.Pages
{
    internal class DesignFolderSearchViewModel : FolderSearchViewModel
    {
        public DesignFolderSearchViewModel()
        {
            Folders.Add(new DesignLocationItemViewModel());
            Folders.Add(new DesignLocationItemViewModel());
        }
    }
}
