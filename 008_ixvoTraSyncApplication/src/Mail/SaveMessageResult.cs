/*
 * Holds the outcome of saving a message: a filed flag, matched filing rules, the path, and an
 * upload status that defaults to Success.
 */
using ixvoTra.Sync.Application.HttpClients.Models;
using ixvoTra.Sync.Application.Storages;

namespace ixvoTra.Sync.Application.Mail;

internal class SaveMessageResult
{
    public bool Filed { get; set; }

    public IReadOnlyList<FilingRuleMatch> FilingRuleMatches { get; set; } = [];

    public string? Path { get; set; }

    public UploadResultStatus Status { get; set; } = UploadResultStatus.Success;
}
