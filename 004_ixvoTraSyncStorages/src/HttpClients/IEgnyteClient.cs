/*
 * Declares a Refit interface for the file-sharing public API, covering users, groups, folder
 * listings, content upload and download, permissions, links and folder creation. The routes are
 * relative and carry no host. Each call passes serviceEndpoint and integrationType as request
 * properties, which are not sent, so a handler in the pipeline can read them per request. The
 * token goes out as a Bearer header.
 */
using Refit;
using ixvoTra.Sync.Storages.Providers.Egnyte;
using ixvoTra.Sync.Storages.Providers.Egnyte.Permissions;
using ixvoTra.Sync.Shared.AccountIntegrations;
using System.Text.Json;
using System.Net.Http.Json;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using System.Diagnostics.Contracts;
using System;

namespace ixvoTra.Sync.Storages.HttpClients
{
    /// <summary>
    /// Path-based methods take a whole folder or file path as one route argument, with the
    /// unescaped URI format requested.
    /// </summary>
    public interface IEgnyteClient
    {
        /// <summary>
        /// The body is a prebuilt JsonContent, so Refit sends it as given and the caller controls
        /// how it is serialized.
        /// </summary>
        [Post("/pubapi/v1/links")]
        Task<EgnyteCreateLinkResponse> CreateLink([Body] JsonContent jsonContent, [Authorize("Bearer")] string token,
            [Property("ServiceEndpoint")] string serviceEndpoint,
            [Property("IntegrationType")] AccountIntegrationType integrationType = AccountIntegrationType.Egnyte);

        /// <summary>
        /// The response wrapper is generic over the id type, int for users here and Guid for
        /// groups.
        /// </summary>
        [Get("/pubapi/v2/users")]
        Task<EgnyteResponse<int, EgnyteUser>> GetUsers(
            [Authorize("Bearer")] string token, [Property("ServiceEndpoint")] string serviceEndpoint,
            [Property("IntegrationType")] AccountIntegrationType integrationType = AccountIntegrationType.Egnyte);

        [Get("/pubapi/v2/groups")]
        Task<EgnyteResponse<Guid, EgnyteGroup>> GetGroups(
                    [Authorize("Bearer")] string token, [Property("ServiceEndpoint")] string serviceEndpoint,
            [Property("IntegrationType")] AccountIntegrationType integrationType = AccountIntegrationType.Egnyte);

        /// <summary>
        /// The Guid group id is formatted into the route.
        /// </summary>
        [Get("/pubapi/v2/groups/{groupId}")]
        Task<EgnyteGroup> GetGroup(
            [AliasAs("groupId")] Guid groupId,
            [Authorize("Bearer")] string token, [Property("ServiceEndpoint")] string serviceEndpoint,
            [Property("IntegrationType")] AccountIntegrationType integrationType = AccountIntegrationType.Egnyte);

        /// <summary>
        /// Takes no path argument and reads the fs root route.
        /// </summary>
        [Get("/pubapi/v1/fs")]
        Task<EgnyteItem> GetItems([Authorize("Bearer")] string token, [Property("ServiceEndpoint")] string serviceEndpoint,
            [Property("IntegrationType")] AccountIntegrationType integrationType = AccountIntegrationType.Egnyte);

        [Get("/pubapi/v1/fs/ids/folder/{folderId}")]
        Task<EgnyteItem> GetFolderById([AliasAs("folderId")] string folderId,
            [Authorize("Bearer")] string token, [Property("ServiceEndpoint")] string serviceEndpoint,
            [Property("IntegrationType")] AccountIntegrationType integrationType = AccountIntegrationType.Egnyte);

        /// <summary>
        /// The response body is not read; a non-success status makes Refit throw.
        /// </summary>
        [Post("/pubapi/v1/fs-content/{folderPath}")]
        [QueryUriFormat(System.UriFormat.Unescaped)]
        Task UploadFile([AliasAs("folderPath")] string folderPath, StreamContent stream, [Authorize("Bearer")] string token,
            [Property("ServiceEndpoint")] string serviceEndpoint,
            [Property("IntegrationType")] AccountIntegrationType integrationType = AccountIntegrationType.Egnyte);

        /// <summary>
        /// Returns the response content as a stream rather than a deserialized object.
        /// </summary>
        [Get("/pubapi/v1/fs-content/{filePath}")]
        [QueryUriFormat(System.UriFormat.Unescaped)]
        Task<Stream> DownloadContent([AliasAs("filePath")] string filePath,
            [Authorize("Bearer")] string token, [Property("ServiceEndpoint")] string serviceEndpoint,
            [Property("IntegrationType")] AccountIntegrationType integrationType = AccountIntegrationType.Egnyte);


        [Get("/pubapi/v2/perms/{filePath}")]
        [QueryUriFormat(System.UriFormat.Unescaped)]
        Task<EgnytePermissions> GetPermissions([AliasAs("filePath")] string filePath,
            [Authorize("Bearer")] string token, [Property("ServiceEndpoint")] string serviceEndpoint,
            [Property("IntegrationType")] AccountIntegrationType integrationType = AccountIntegrationType.Egnyte);

        /// <summary>
        /// Posts a prebuilt JSON body to the fs route for the given path and returns the resulting
        /// item.
        /// </summary>
        [Post("/pubapi/v1/fs/{folderPath}")]
        [QueryUriFormat(System.UriFormat.Unescaped)]
        Task<EgnyteItem> CreateFolder([AliasAs("folderPath")] string folderPath, [Body] JsonContent jsonContent,
            [Authorize("Bearer")] string token, [Property("ServiceEndpoint")] string serviceEndpoint,
            [Property("IntegrationType")] AccountIntegrationType integrationType = AccountIntegrationType.Egnyte);
    }
}
