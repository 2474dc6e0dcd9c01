namespace ixvoTra.Sync.Domain.HttpClients.Models;

/// <summary>
/// Numeric values are fixed and not contiguous, so they must not be renumbered.
/// </summary>
public enum LicenseFeature
{
    /// <summary>
    /// If this value exists it means that the user is able to use auto-file.
    /// </summary>
    AutoSaveAttachments = 5,

    /// <summary>
    /// If this value exists it means that the user is able to use collaborative filing.
    /// </summary>
    ConversationFiling = 8
}
