/*
 * Routes a message by a keyword rule: each configured keyword found as a whole word in the subject
 * becomes a name filter for the rule's storage, and every folder found is added to the output with
 * its name. An empty keyword list, a blank subject or no matched keyword ends early with an empty
 * output.
 */
using System.Text.RegularExpressions;
using ixvoTra.Sync.Application.Indexing.Searchers;
using ixvoTra.Sync.Domain.HttpClients.Models;
using ixvoTra.Sync.Domain.Indexing;
using ixvoTra.Sync.Shared.Extensions;
using Microsoft.Extensions.Logging;

namespace ixvoTra.Sync.Application.Rules;

internal class BasicWordMatchStrategy : BaseRuleRoutingStrategy
{
	private readonly ILogger<BasicWordMatchStrategy> _logger;
	private readonly ISearcherFactory _searcherFactory;

	public BasicWordMatchStrategy(ILogger<BasicWordMatchStrategy> logger, ISearcherFactory searcherFactory)
	{
		_logger = logger;
		_searcherFactory = searcherFactory;
	}

	public override bool IsApplicable(PathRuleDto rule) => rule.Type == PathRuleUserOptionType.BasicWordMatchRule;

	public override RoutingOutput Execute(SaveMessageDto saveMessageDto, PathRuleDto rule)
	{
		_logger.Info($"{rule.Type} rule started working for \"{saveMessageDto.Id}\"...");

		var output = new RoutingOutput(rule);

		if (rule.StorageFolderKeywords.Count == 0)
		{
			_logger.Warning($"StorageFolderKeywords is empty.");
			return output;
		}

		if (string.IsNullOrWhiteSpace(saveMessageDto.MessageSubject))
		{
			_logger.Info($"Basic Word Match Rule skipped for \"{saveMessageDto.Id}\" because the subject is empty.");
			return output;
		}

		var matchedKeywords = GetMatchedKeywords(saveMessageDto.MessageSubject, rule.StorageFolderKeywords);

		if (matchedKeywords.Count == 0)
		{
			_logger.Info($"Basic Word Match Rule finished for \"{saveMessageDto.Id}\" without keyword matches.");
			return output;
		}

		var folderSearcher = _searcherFactory.GetFolderSearcher();
		var filters = matchedKeywords.Select(keyword => new FilterRequestOptions(keyword, rule.StorageId));

		foreach (var folderIndex in folderSearcher.SearchByName(filters, RulesHelpers.IsExactMatch(rule.MatchType)))
		{
			output.DestinationFolders.Add(folderIndex);
			output.FileMatches.Add(folderIndex.Name);
		}

		_logger.Info($"Basic Word Match Rule finished for \"{saveMessageDto.Id}\" with {matchedKeywords.Count} matched keyword(s) and {output.DestinationFolders.Count} matched folder(s).");
		return output;
	}

	/// <summary>
	/// A keyword matches only when no letter, digit or underscore sits directly before or after it,
	/// and it is escaped so it matches literally: "tax" is found in "Re: tax, Q1" but not in
	/// "taxes" or "syntax". Blank keywords are skipped, and keywords that differ only in case are
	/// kept once, with the first one winning.
	/// </summary>
	private IReadOnlyCollection<string> GetMatchedKeywords(string subject, IEnumerable<string> keywords)
	{
		return keywords
			.Where(keyword =>
				!string.IsNullOrWhiteSpace(keyword) &&
				Regex.IsMatch(subject, $@"(?<![\p{{L}}\p{{N}}_]){Regex.Escape(keyword)}(?![\p{{L}}\p{{N}}_])",
					RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
			.Distinct(StringComparer.OrdinalIgnoreCase)
			.ToArray();
	}
}
