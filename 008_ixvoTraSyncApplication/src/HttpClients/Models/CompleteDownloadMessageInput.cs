using ixvoTra.Sync.Application.Storages;
using ixvoTra.Sync.Domain.HttpClients.Models;

namespace ixvoTra.Sync.Application.HttpClients.Models;

/// <summary>
/// Reports to the backend how a queued message was saved, so it leaves the queue.
/// </summary>
public class CompleteDownloadMessageInput
{
    public Guid Id { get; set; }

    public bool Filed { get; set; }

    public string? Path { get; set; }

    public TypeUploader TypeUploader { get; set; }

    public IReadOnlyList<FilingRuleMatch> FilingRuleMatches { get; set; } = [];

    public UploadResultStatus Status { get; set; }
}
