/*
 * Routes a message by a pattern rule. The rule template becomes a shape regex, and each
 * space-separated word of the subject is tested against it. The words that match become folder
 * search filters for the rule's storage, and folders are looked up both by name and by reference
 * number. Each distinct hit is added to the output together with its name, and a blank template or
 * no matching word returns an empty output.
 */
using System.Text.RegularExpressions;
using ixvoTra.Sync.Application.Indexing.Searchers;
using ixvoTra.Sync.Domain.HttpClients.Models;
using ixvoTra.Sync.Shared.Extensions;
using Microsoft.Extensions.Logging;

namespace ixvoTra.Sync.Application.Rules;

internal class AdvancedStrategy : BaseRuleRoutingStrategy
{
	private readonly ILogger<AdvancedStrategy> _logger;
	private readonly ISearcherFactory _searcherFactory;
	public AdvancedStrategy(ILogger<AdvancedStrategy> logger, ISearcherFactory searcherFactory)
	{
		_logger = logger;
		_searcherFactory = searcherFactory;
	}

	public override bool IsApplicable(PathRuleDto rule) => rule.Type == PathRuleUserOptionType.PatternRule;

	public override RoutingOutput Execute(SaveMessageDto saveMessageDto, PathRuleDto rule)
	{
		_logger.Info($"Rule \"{rule.Template}\" (Pattern) started working for \"{saveMessageDto.Id}\"...");

		var output = new RoutingOutput(rule);

		if (string.IsNullOrWhiteSpace(rule.Template))
		{
			_logger.Warning($"Rule \"{rule.Type}\" for storage id \"{rule.StorageId}\" has no Template! Please check and set it. Skip processing that rule");
			return output;
		}

		// The template keeps only its shape. For "I77741707" the core is "\p{L}{1}\d{8}", so
		// any single letter followed by eight digits matches.
		string pattern = RulesHelpers.GenerateMixedPattern(rule.Template);

		var words = RulesHelpers.SeparateWords(saveMessageDto.MessageSubject); //message subject can contain words or other symbols like @;%;$^$#/%

		// A failed Regex.Match has an empty Value, which the Where drops. Because a word holds no
		// spaces, the pattern's envelope makes the core cover the whole word: "I77741707" matches,
		// "XI77741707" does not.
		var matchedWords = words
			.Select(word => Regex.Match(word, pattern, RegexOptions.IgnoreCase))
			.Select(match => match.Value)
			.Where(match => !string.IsNullOrWhiteSpace(match))
			.ToList();

		if (matchedWords.Count == 0)
		{
			_logger.Info($"No matches for \"{saveMessageDto.TargetFileName}\", rule is \"{rule.Template}\" (Pattern).");
			return output;
		}

		var folderSearcher = _searcherFactory.GetFolderSearcher();

		// Materialized, since both searches below enumerate the filters.
		var filters = matchedWords.Select(word => new Domain.Indexing.FilterRequestOptions(word, rule.StorageId)).ToList();

		var folders = folderSearcher
			.SearchByName(filters, RulesHelpers.IsExactMatch(rule.MatchType))
			.Concat(folderSearcher.SearchByReferenceNumber(filters))
			.DistinctBy(folder => (folder.StorageId, folder.ItemId, folder.Path));

		foreach (var folder in folders)
		{
			output.DestinationFolders.Add(folder);
			output.FileMatches.Add(folder.Name);
		}

		_logger.Info($"Rule \"{rule.Template}\" (Pattern) finished for \"{saveMessageDto.Id}\" with matched folders count {output.DestinationFolders.Count}.");
		return output;
	}
}
