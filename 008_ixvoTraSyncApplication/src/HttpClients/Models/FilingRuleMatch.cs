using ixvoTra.Sync.Domain.HttpClients.Models;

namespace ixvoTra.Sync.Application.HttpClients.Models;

/// <summary>
/// The folder names one kind of filing rule matched for a message.
/// </summary>
public class FilingRuleMatch
{
    public PathRuleUserOptionType PathRuleType { get; set; }

    public List<string> Matches { get; set; } = [];
}
