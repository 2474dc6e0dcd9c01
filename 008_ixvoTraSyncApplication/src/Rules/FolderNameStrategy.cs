/*
 * Routes a message to folders in the rule's storage whose name exactly matches the name of the
 * folder the message came from, and adds every hit to the output with its name. A blank source
 * folder name only logs a warning and yields an empty output.
 */
using ixvoTra.Sync.Application.Indexing.Searchers;
using ixvoTra.Sync.Domain.HttpClients.Models;
using ixvoTra.Sync.Shared.Extensions;
using Microsoft.Extensions.Logging;

namespace ixvoTra.Sync.Application.Rules;

internal class FolderNameStrategy : BaseRuleRoutingStrategy
{
	private readonly ILogger<FolderNameStrategy> _logger;
	private readonly ISearcherFactory _searcherFactory;

	public FolderNameStrategy(ILogger<FolderNameStrategy> logger, ISearcherFactory searcherFactory)
	{
		_logger = logger;
		_searcherFactory = searcherFactory;
	}

	public override bool IsApplicable(PathRuleDto rule) => rule.Type == PathRuleUserOptionType.FolderNameRule;

	public override RoutingOutput Execute(SaveMessageDto saveMessageDto, PathRuleDto rule)
	{
		_logger.Info($"{rule.Type} rule started working for \"{saveMessageDto.Id}\"...");

		var output = new RoutingOutput(rule);

		if (string.IsNullOrWhiteSpace(saveMessageDto.SourceFolderName))
		{
			_logger.Warning($"SourceFolderName was null or whitespace ({saveMessageDto.SourceFolderName})!");
		}
		else
		{
			var folderSearcher = _searcherFactory.GetFolderSearcher();

			// The true argument requests an exact match, unlike the keyword strategies, which take
			// this from the rule's MatchType.
			foreach (var folder in folderSearcher.SearchByName(new Domain.Indexing.FilterRequestOptions(saveMessageDto.SourceFolderName, rule.StorageId), true))
			{
				output.DestinationFolders.Add(folder);
				output.FileMatches.Add(folder.Name);
			}
		}

		_logger.Info($"Folder Name Rule finished for \"{saveMessageDto.Id}\" with matched folders count {output.DestinationFolders.Count}.");
		return output;
	}
}
