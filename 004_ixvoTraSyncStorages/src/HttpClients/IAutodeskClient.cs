/*
 * Declares a Refit interface for the document-management REST API. Refit generates the
 * implementation and turns each method into one HTTP request. It fills the relative route from the
 * [AliasAs] arguments, so the host comes from the HttpClient's base address, and sends the token
 * as a Bearer Authorization header. Every method also takes an integration type that defaults to
 * Autodesk; Refit attaches it as a request property instead of sending it, so a handler in the
 * HttpClient pipeline can tell which integration a request belongs to. The methods hold no state,
 * so the order of calls is left to callers. The generic next-link method takes an already-built
 * path and lets the caller choose the result type.
 */
using Refit;
using ixvoTra.Sync.Storages.Providers.Autodesk;
using ixvoTra.Sync.Storages.Providers.Autodesk.Permissions;
using ixvoTra.Sync.Shared.AccountIntegrations;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;

namespace ixvoTra.Sync.Storages.HttpClients
{
    /// <summary>
    /// The routes begin under several prefixes (construction/admin, project, data, bim360/docs and
    /// oss), and all of them resolve against the one base address of this client.
    /// </summary>
    public interface IAutodeskClient
    {
        /// <summary>
        /// Admin routes are keyed by account or project id and return a results wrapper, while the
        /// data and project routes return an array wrapper. Callers usually omit integrationType
        /// because it has a default.
        /// </summary>
        [Get("/construction/admin/v1/accounts/{accountId}/projects")]
        Task<AutodeskResultsResponse<AutodeskProjectItem>> GetProjects(
            [AliasAs("accountId")] string accountId, [Authorize("Bearer")] string token,
            [Property("IntegrationType")] AccountIntegrationType integrationType = AccountIntegrationType.Autodesk);

        /// <summary>
        /// Top folders need both the hub id and the project id in the route.
        /// </summary>
        [Get("/project/v1/hubs/{hubId}/projects/{projectId}/topFolders")]
        Task<AutodeskResponseArray<AutodeskItem>> GetTopFolders(
            [AliasAs("hubId")] string hubId, [AliasAs("projectId")] string projectId,
            [Authorize("Bearer")] string token,
            [Property("IntegrationType")] AccountIntegrationType integrationType = AccountIntegrationType.Autodesk);

        /// <summary>
        /// Refit adds each key/value pair of queries to the query string, so an empty dictionary
        /// sends the bare search route.
        /// </summary>
        [Get("/data/v1/projects/{projectId}/folders/{folderId}/search")]
        Task<AutodeskResponseArray<AutodeskItem>> Search(
            [AliasAs("projectId")] string projectId, [AliasAs("folderId")] string folderId,
            [Query] IReadOnlyDictionary<string, string> queries,
            [Authorize("Bearer")] string token,
            [Property("IntegrationType")] AccountIntegrationType integrationType = AccountIntegrationType.Autodesk);

        /// <summary>
        /// Takes the same parameters as Search on a different route, and the queries dictionary is
        /// expanded into the query string in the same way.
        /// </summary>
        [Get("/data/v1/projects/{projectId}/folders/{folderId}/contents")]
        Task<AutodeskResponseArray<AutodeskItem>> GetContents(
            [AliasAs("projectId")] string projectId, [AliasAs("folderId")] string folderId,
            [Query] IReadOnlyDictionary<string, string> queries,
            [Authorize("Bearer")] string token,
            [Property("IntegrationType")] AccountIntegrationType integrationType = AccountIntegrationType.Autodesk);

        /// <summary>
        /// Returns a permission collection type instead of the array wrapper that the other folder
        /// calls use.
        /// </summary>
        [Get("/bim360/docs/v1/projects/{projectId}/folders/{folderId}/permissions")]
        Task<AutodeskPermissionCollection> GetFolderPermissions(
            [AliasAs("projectId")] string projectId, [AliasAs("folderId")] string folderId,
            [Authorize("Bearer")] string token,
            [Property("IntegrationType")] AccountIntegrationType integrationType = AccountIntegrationType.Autodesk);

        /// <summary>
        /// Project users come back in the admin results wrapper, with paging or filter options
        /// passed through queries.
        /// </summary>
        [Get("/construction/admin/v1/projects/{projectId}/users")]
        Task<AutodeskResultsResponse<AutodeskUser>> GetProjectUsers(
            [AliasAs("projectId")] string projectId, [Query] IReadOnlyDictionary<string, string> queries,
            [Authorize("Bearer")] string token,
            [Property("IntegrationType")] AccountIntegrationType integrationType = AccountIntegrationType.Autodesk);

        /// <summary>
        /// Item versions come back in the same array wrapper as folder listings.
        /// </summary>
        [Get("/data/v1/projects/{projectId}/items/{itemId}/versions")]
        Task<AutodeskResponseArray<AutodeskItem>> GetItemVersions(
            [AliasAs("projectId")] string projectId, [AliasAs("itemId")] string itemId,
            [Authorize("Bearer")] string token,
            [Property("IntegrationType")] AccountIntegrationType integrationType = AccountIntegrationType.Autodesk);

        /// <summary>
        /// Refit serializes the wrapper as the JSON request body, and the reply holds a single
        /// item.
        /// </summary>
        [Post("/data/v1/projects/{projectId}/storage")]
        Task<AutodeskResponse<AutodeskItem>> CreateStorageObject(
        [AliasAs("projectId")] string projectId, [Body] AutodeskResponse<AutodeskCreateStorageObject> body,
        [Authorize("Bearer")] string token,
        [Property("IntegrationType")] AccountIntegrationType integrationType = AccountIntegrationType.Autodesk);

        /// <summary>
        /// Posts to the items route with a wrapper that carries included resources next to the
        /// data, and returns a single-item wrapper.
        /// </summary>
        [Post("/data/v1/projects/{projectId}/items")]
        Task<AutodeskResponse<AutodeskItem>> CreateVersion(
        [AliasAs("projectId")] string projectId, [Body] AutodeskResponseIncluded<AutodeskItem> body,
        [Authorize("Bearer")] string token,
        [Property("IntegrationType")] AccountIntegrationType integrationType = AccountIntegrationType.Autodesk);

        /// <summary>
        /// This is the only POST in this interface that sets Content-Type explicitly, here to the
        /// JSON:API media type; the other POSTs leave it to the serializer.
        /// </summary>
        [Headers("Content-Type: application/vnd.api+json")]
        [Post("/data/v1/projects/{projectId}/folders")]
        Task<AutodeskResponse<AutodeskItem>> CreateFolder(
            [AliasAs("projectId")] string projectId, [Body] AutodeskResponse<AutodeskItem> body,
            [Authorize("Bearer")] string token,
            [Property("IntegrationType")] AccountIntegrationType integrationType = AccountIntegrationType.Autodesk);

        /// <summary>
        /// Single-resource reads like this one return one item wrapped in the response type.
        /// </summary>
        [Get("/data/v1/projects/{projectId}/folders/{folderId}")]
        Task<AutodeskResponse<AutodeskItem>> GetFolder(
            [AliasAs("projectId")] string projectId, [AliasAs("folderId")] string folderId,
            [Authorize("Bearer")] string token,
            [Property("IntegrationType")] AccountIntegrationType integrationType = AccountIntegrationType.Autodesk);

        [Get("/project/v1/hubs/{hubId}/projects/{projectId}")]
        Task<AutodeskResponse<AutodeskItem>> GetProject(
            [AliasAs("hubId")] string hubId, [AliasAs("projectId")] string projectId,
            [Authorize("Bearer")] string token,
            [Property("IntegrationType")] AccountIntegrationType integrationType = AccountIntegrationType.Autodesk);

        [Get("/project/v1/hubs/{hubId}")]
        Task<AutodeskResponse<AutodeskItem>> GetHub(
            [AliasAs("hubId")] string hubId,
            [Authorize("Bearer")] string token,
            [Property("IntegrationType")] AccountIntegrationType integrationType = AccountIntegrationType.Autodesk);

        /// <summary>
        /// Bucket and object keys go into the route, and the reply describes a signed download URL.
        /// </summary>
        [Get("/oss/v2/buckets/{bucketKey}/objects/{objectKey}/signeds3download")]
        Task<AutodeskS3Url> GetS3Url(
            [AliasAs("bucketKey")] string bucketKey, [AliasAs("objectKey")] string objectKey,
            [Authorize("Bearer")] string token,
            [Property("IntegrationType")] AccountIntegrationType integrationType = AccountIntegrationType.Autodesk);

        /// <summary>
        /// A GET on the signed upload route, the same route that CompleteUpload posts to.
        /// </summary>
        [Get("/oss/v2/buckets/{bucketKey}/objects/{objectKey}/signeds3upload")]
        Task<AutodeskS3Upload> GenerateS3Url(
            [AliasAs("bucketKey")] string bucketKey, [AliasAs("objectKey")] string objectKey,
            [Authorize("Bearer")] string token,
            [Property("IntegrationType")] AccountIntegrationType integrationType = AccountIntegrationType.Autodesk);


        /// <summary>
        /// Returns a plain Task, so no response body is read; a non-success status makes Refit
        /// throw an ApiException.
        /// </summary>
        [Post("/oss/v2/buckets/{bucketKey}/objects/{objectKey}/signeds3upload")]
        Task CompleteUpload(
            [AliasAs("bucketKey")] string bucketKey, [AliasAs("objectKey")] string objectKey,
            [Body] AutodeskCompleteUpload body, [Authorize("Bearer")] string token,
            [Property("IntegrationType")] AccountIntegrationType integrationType = AccountIntegrationType.Autodesk);

        // <TResult> is needed to support Task<JsonDocument | JsonElement> return types per Refit:
        // https://github.com/reactiveui/refit#returning-raw-json
        // https://github.com/reactiveui/refit?tab=readme-ov-file#generic-return-type
        [Get("/{path}")]
        [QueryUriFormat(System.UriFormat.Unescaped)]
        Task<TResult> GetContentsByNextLink<TResult>(
            [AliasAs("path")] string path, [Authorize("Bearer")] string token,
            [Property("IntegrationType")] AccountIntegrationType integrationType = AccountIntegrationType.Autodesk);
    }
}
