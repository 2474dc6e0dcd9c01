namespace ixvoTra.Sync.UI.Model;

/// <summary>
/// Data handed to a page when the app switches to it.
/// </summary>
public interface ISwitchModel
{
}
