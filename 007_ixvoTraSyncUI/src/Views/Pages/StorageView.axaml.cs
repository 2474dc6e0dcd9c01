/*
 * Avalonia user control whose constructor only loads its markup-defined content.
 */
using Avalonia.Controls;

namespace ixvoTra.Sync.UI.Views.Pages
{
    public partial class StorageView : UserControl
    {
        public StorageView()
        {
            // Builds the controls declared in the paired markup; nothing exists before this.
            this.InitializeComponent();
        }
    }
}
