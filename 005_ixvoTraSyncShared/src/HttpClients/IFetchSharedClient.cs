using System;
using System.Threading.Tasks;
using ixvoTra.Sync.Shared.AccountIntegrations;
using Refit;

namespace ixvoTra.Sync.Shared.HttpClients;

/// <summary>ixvoTra.Sync API shared access client.</summary>
public interface IFetchSharedClient
{
    /// <summary>Retrieve specific storage token by its ID.</summary>
    /// <param name="storageId">Storage ID.</param>
    /// <returns>Access token.</returns>
    [Get("/api/app/account/token-by-storage-id/{storageId}")]
    Task<string> GetTokenByStorageId([AliasAs("storageId")] Guid storageId);

    /// <summary>Retrieve specific storage token by its type.</summary>
    /// <param name="integrationType">Account integration type.</param>
    /// <returns>Access token.</returns>
    [Get("/api/app/account/token-by-integration-type")]
    Task<string> GetTokenByIntegrationType(
        [AliasAs("integrationType")] AccountIntegrationType integrationType
    );
}
