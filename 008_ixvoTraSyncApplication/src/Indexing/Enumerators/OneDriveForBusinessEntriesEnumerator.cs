/*
 * Adapts the shared SharePoint enumeration to OneDrive for Business. The constructor passes
 * loggers, the parser and searcher factories, and a storage-type-keyed provider to the base class,
 * and enumeration starts directly at the root web URL.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

using ixvoTra.Sync.Application.Indexing.FileParsers;
using ixvoTra.Sync.Application.Indexing.Searchers;
using ixvoTra.Sync.Domain.Indexing;
using ixvoTra.Sync.Shared.OAuth;
using ixvoTra.Sync.Shared.Storages;
using ixvoTra.Sync.Storages.Providers.SharePoint;

namespace ixvoTra.Sync.Application.Indexing.Enumerators;

internal class OneDriveForBusinessEntriesEnumerator : SharePointEntriesEnumeratorBase
{
	/// <summary>
	/// The provider is resolved from keyed services under StorageType.OneDriveForBusiness, so a
	/// provider must be registered under that key.
	/// </summary>
	public OneDriveForBusinessEntriesEnumerator(
		ILogger<OneDriveForBusinessEntriesEnumerator> logger,
		ILogger<CloudEntriesEnumerator> cloudEntriesLogger,
		ILogger<EntriesEnumerator> entriesLogger,
		IFileParserFactory<MessageIndex> messageFileParserFactory,
		ISearcherFactory searcherFactory,
		[Microsoft.Extensions.DependencyInjection.FromKeyedServicesAttribute(StorageType.OneDriveForBusiness)] ISharePointStorageProvider provider)
		: base(logger, cloudEntriesLogger, entriesLogger, messageFileParserFactory, searcherFactory, provider)
	{
	}

	/// <summary>
	/// The root web URL is returned unchanged without consulting the descriptor, and the task is
	/// already completed.
	/// </summary>
	protected override Task<string> GetEnumerationBaseUrlAsync(StorageDescriptor descriptor, string rootWebUrl)
		=> Task.FromResult(rootWebUrl);
}
