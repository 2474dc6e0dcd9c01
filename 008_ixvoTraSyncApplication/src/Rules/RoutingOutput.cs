using ixvoTra.Sync.Domain.HttpClients.Models;
using ixvoTra.Sync.Domain.Indexing;

namespace ixvoTra.Sync.Application.Rules;

/// <summary>
/// Result of one routing step. It pairs the found folders and their names with the rule that
/// produced them.
/// </summary>
internal class RoutingOutput
{
	// If you provide multiple rules for the same message, then there can be a lot of the same folders in that list.
	// That needs to get removed. Hashset provides this functionality.
	public RoutingOutput(PathRuleDto pathRule = null)
	{
		DestinationFolders = new HashSet<FolderIndex>();
		PathRule = pathRule;
		FileMatches = new HashSet<string>();
	}

	public HashSet<FolderIndex> DestinationFolders { get; }
	public PathRuleDto PathRule { get; }
	public HashSet<string> FileMatches { get; }
}
