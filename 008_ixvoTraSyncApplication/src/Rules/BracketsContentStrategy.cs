/*
 * Routes a message by the text inside square brackets in its subject. Every bracketed piece found
 * becomes its own folder name search in the rule's storage, and all hits are added to the output
 * with their names. A subject with no brackets gives an empty output.
 */
using System.Text.RegularExpressions;
using ixvoTra.Sync.Application.Indexing.Searchers;
using ixvoTra.Sync.Domain.HttpClients.Models;
using ixvoTra.Sync.Shared.Extensions;
using Microsoft.Extensions.Logging;

namespace ixvoTra.Sync.Application.Rules;

internal partial class BracketsContentStrategy : BaseRuleRoutingStrategy
{
	private readonly ILogger<BracketsContentStrategy> _logger;
	private readonly ISearcherFactory _searcherFactory;

	public BracketsContentStrategy(ILogger<BracketsContentStrategy> logger, ISearcherFactory searcherFactory)
	{
		_logger = logger;
		_searcherFactory = searcherFactory;
	}

	/// <summary>
	/// The lookarounds leave the brackets out of the match, and the lazy .+? stops at the first
	/// ']': "[A1] re [B2]" yields "A1" then "B2", while "[]" yields nothing.
	/// </summary>
	[GeneratedRegex("(?<=\\[).+?(?=\\])", RegexOptions.IgnoreCase, "ru-RU")]
	private static partial Regex BracketsRegex();

	public override bool IsApplicable(PathRuleDto rule) => rule.Type == PathRuleUserOptionType.BracketRule;

	public override RoutingOutput Execute(SaveMessageDto saveMessageDto, PathRuleDto rule)
	{
		_logger.Info($"{rule.Type} rule started working for \"{saveMessageDto.Id}\"...");

		var output = new RoutingOutput(rule);

		// Regex to find all bracketed text
		var matches = BracketsRegex().Match(saveMessageDto.MessageSubject);

		var folderSearcher = _searcherFactory.GetFolderSearcher();

		while (matches.Success)
		{
			string bracketText = matches.Value;

			// Search for the folder that matches the bracketed text
			foreach (var folder in folderSearcher.SearchByName(new Domain.Indexing.FilterRequestOptions(bracketText, rule.StorageId), RulesHelpers.IsExactMatch(rule.MatchType)))
			{
				output.DestinationFolders.Add(folder);
				output.FileMatches.Add(folder.Name);
			}

			matches = matches.NextMatch();
		}

		_logger.Info($"Bracket Rule finished for \"{saveMessageDto.Id}\" with matched folders count {output.DestinationFolders.Count}.");
		return output;
	}
}
