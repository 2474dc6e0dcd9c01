/*
 * Refit interface for Microsoft Graph mail calls on the signed-in user. Each call takes the access
 * token explicitly and sends it as a Bearer Authorization header.
 */
using ixvoTra.Sync.Application.Common.Models;
using ixvoTra.Sync.Application.HttpClients.Models.Graph;
using ixvoTra.Sync.Shared.HttpClients;
using Refit;

namespace ixvoTra.Sync.Application.HttpClients;

public interface IGraphClient : IGraphSharedClient
{
    [Post("/v1.0/me/messages")]
    Task<DraftMessageCreateResponse> CreateDraftMessage(
        [Body(BodySerializationMethod.Serialized)] DraftMessageCreateRequest draftMessageCreateRequest,
        [Authorize("Bearer")] string token);

    /// <summary>
    /// The $value segment returns the message's raw MIME content as a stream.
    /// </summary>
    [Get("/v1.0/me/messages/{id}/$value")]
    Task<Stream> DownloadMailStream(
        [AliasAs("id")] string messageId,
        [Authorize("Bearer")] string token);

    /// <summary>
    /// Asks Graph for immutable ids. It returns the raw response, so the caller handles the status
    /// and content itself.
    /// </summary>
    [Headers("Prefer: IdType=\"ImmutableId\"")]
    [Get("/v1.0/me/messages/{messageId}/attachments/{attachmentId}/$value")]
    Task<HttpResponseMessage> DownloadAttachment(
        [AliasAs("messageId")] string messageId,
        [AliasAs("attachmentId")] string attachmentId,
        [Authorize("Bearer")] string token
    );
}
