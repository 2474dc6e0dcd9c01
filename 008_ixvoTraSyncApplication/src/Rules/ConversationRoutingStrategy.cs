/*
 * Routes a message to the folder of its conversation. When the license includes
 * ConversationFiling, the message searcher turns the conversation id, reply-to and references into
 * a path. The folders the folder searcher finds at that path become the destinations. The output
 * has no path rule and no file matches, and the returned Task is already completed.
 */
using ixvoTra.Sync.Application.Indexing.Searchers;
using ixvoTra.Sync.Domain.HttpClients.Models;

namespace ixvoTra.Sync.Application.Rules;

internal class ConversationRoutingStrategy : IConversationRoutingStrategy
{
	private readonly ISearcherFactory _searcherFactory;

	public ConversationRoutingStrategy(ISearcherFactory searcherFactory)
	{
		_searcherFactory = searcherFactory;
	}

	public Task<RoutingOutput> Execute(
		SaveMessageDto saveMessageDto,
		IReadOnlyList<LicenseFeature> features)
	{
		var output = new RoutingOutput(null);

		// Without the ConversationFiling license feature, an empty output is returned and no index is
		// searched.
		if (!features.Contains(LicenseFeature.ConversationFiling))
		{
			return Task.FromResult(output);
		}

		var messageSearcher = _searcherFactory.GetMessageSearcher();
		var folderSearcher = _searcherFactory.GetFolderSearcher();

		var path = messageSearcher.SearchFolderByMessage(
			saveMessageDto.ConversationId,
			saveMessageDto.ReplyTo,
			saveMessageDto.References
		);

		if (string.IsNullOrEmpty(path))
		{
			return Task.FromResult(output);
		}

		var folders = folderSearcher.SearchByPath(path);

		foreach (var folderIndex in folders)
		{
			output.DestinationFolders.Add(folderIndex);
		}

		return Task.FromResult(output);
	}
}
