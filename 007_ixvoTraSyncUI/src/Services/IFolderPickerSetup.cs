using Avalonia.Controls;

namespace ixvoTra.Sync.UI.Services;

/// <summary>
/// Interface for setting up the folder picker service with the TopLevel control.
/// </summary>
public interface IFolderPickerSetup
{
    /// <summary>
    /// Sets up the folder picker with the specified TopLevel control.
    /// </summary>
    /// <param name="topLevel">The TopLevel control to use for folder picker operations.</param>
    void Setup(TopLevel topLevel);
}
