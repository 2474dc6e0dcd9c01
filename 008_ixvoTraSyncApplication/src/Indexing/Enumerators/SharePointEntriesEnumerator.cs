/*
 * Enumerates SharePoint entries with the shared base behaviour unchanged. It only supplies
 * constructor dependencies and adds no overrides of its own.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

using ixvoTra.Sync.Application.Indexing.FileParsers;
using ixvoTra.Sync.Application.Indexing.Searchers;
using ixvoTra.Sync.Domain.Indexing;
using ixvoTra.Sync.Shared.Storages;
using ixvoTra.Sync.Storages.Providers.SharePoint;

namespace ixvoTra.Sync.Application.Indexing.Enumerators;

internal class SharePointEntriesEnumerator : SharePointEntriesEnumeratorBase
{
	/// <summary>
	/// The provider is injected without a service key, unlike the OneDrive variant, so the default
	/// ISharePointStorageProvider registration is used. The base URL comes from the base class's
	/// own resolution.
	/// </summary>
	public SharePointEntriesEnumerator(
		ILogger<SharePointEntriesEnumerator> logger,
		ILogger<CloudEntriesEnumerator> cloudEntriesLogger,
		ILogger<EntriesEnumerator> entriesLogger,
		IFileParserFactory<MessageIndex> messageFileParserFactory,
		ISearcherFactory searcherFactory,
		ISharePointStorageProvider provider)
		: base(logger, cloudEntriesLogger, entriesLogger, messageFileParserFactory, searcherFactory, provider)
	{
	}
}
