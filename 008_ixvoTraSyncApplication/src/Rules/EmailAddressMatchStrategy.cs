/*
 * Routes a message by its email addresses: the rule's excluded addresses are removed, and each
 * remaining distinct address becomes an exact name search in the rule's storage. Every folder
 * found is added to the output with its name.
 */
using ixvoTra.Sync.Application.Indexing.Searchers;
using ixvoTra.Sync.Domain.HttpClients.Models;
using ixvoTra.Sync.Shared.Extensions;
using Microsoft.Extensions.Logging;

namespace ixvoTra.Sync.Application.Rules;

internal class EmailAddressMatchStrategy : BaseRuleRoutingStrategy
{
	private readonly ILogger<EmailAddressMatchStrategy> _logger;
	private readonly ISearcherFactory _searcherFactory;

	public EmailAddressMatchStrategy(ILogger<EmailAddressMatchStrategy> logger, ISearcherFactory searcherFactory)
	{
		_logger = logger;
		_searcherFactory = searcherFactory;
	}

	public override bool IsApplicable(PathRuleDto rule) => rule.Type == PathRuleUserOptionType.EmailAddressMatchRule;

	public override RoutingOutput Execute(SaveMessageDto saveMessageDto, PathRuleDto rule)
	{
		_logger.Info($"{rule.Type} rule started working for \"{saveMessageDto.Id}\"...");

		var output = new RoutingOutput(rule);

		var excludedEmailAddresses = rule.ExcludedEmailAddresses.ToHashSet(StringComparer.OrdinalIgnoreCase);

		var emailAddresses = saveMessageDto.EmailAddresses
			.Where(x => !excludedEmailAddresses.Contains(x))
			.Distinct(StringComparer.OrdinalIgnoreCase)
			.ToList();

		// The warning fires both when the message had no addresses and when every address was
		// excluded.
		if (emailAddresses.Count == 0)
		{
			_logger.Warning($"{nameof(SaveMessageDto.EmailAddresses)} was empty for message \"{saveMessageDto.Id}\"!");
		}
		else
		{
			var folderSearcher = _searcherFactory.GetFolderSearcher();

			var filters = emailAddresses.Select(emailAddress => new Domain.Indexing.FilterRequestOptions(emailAddress, rule.StorageId));

			foreach (var folder in folderSearcher.SearchByName(filters, true))
			{
				output.DestinationFolders.Add(folder);
				output.FileMatches.Add(folder.Name);
			}
		}

		_logger.Info($"Email Address Match Rule finished for \"{saveMessageDto.Id}\" with matched folders count {output.DestinationFolders.Count}.");
		return output;
	}
}
