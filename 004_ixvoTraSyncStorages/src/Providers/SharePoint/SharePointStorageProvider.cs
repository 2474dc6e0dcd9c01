/*
 * Adds nothing of its own: it passes the SharePoint client, the Graph client and its typed logger
 * to SharePointStorageProviderBase, so all its behavior comes from that base class.
 */
using Microsoft.Extensions.Logging;
using ixvoTra.Sync.Domain.Acl;
using ixvoTra.Sync.Storages.HttpClients;
using ixvoTra.Sync.Shared.HttpClients;

namespace ixvoTra.Sync.Storages.Providers.SharePoint
{
    public class SharePointStorageProvider : SharePointStorageProviderBase
    {
        public SharePointStorageProvider(ISharePointClient sharePointClient, IGraphSharedClient graphClient, ILogger<SharePointStorageProvider> logger) : base(sharePointClient, graphClient, logger)
        {
        }
    }
}
