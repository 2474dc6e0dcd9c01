/*
 * Refit interface for group members, group owners, single users and further result pages. Each
 * call sends a bearer token through Refit's Authorize parameter and stores an integration type,
 * Microsoft by default, as a request option under the handler's key. This lets
 * ExternalAuthHeaderHandler fill in or refresh the token. The $select queries limit the fields
 * returned to those GraphMember maps.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using ixvoTra.Sync.Shared.AccountIntegrations;
using ixvoTra.Sync.Shared.Graph;
using ixvoTra.Sync.Shared.Handlers;
using Refit;

namespace ixvoTra.Sync.Shared.HttpClients;

public interface IGraphSharedClient
{
    [Get("/v1.0/groups/{groupId}/transitiveMembers?$select=id,mail,displayName,userPrincipalName")]
    Task<GraphResponse<GraphMember>> GetGroupMembers(
        [AliasAs("groupId")] string groupId,
        [Authorize("Bearer")] string token,
        [Property(ExternalAuthHeaderHandler.IntegrationTypePropertyKey)]
        AccountIntegrationType integrationType = AccountIntegrationType.Microsoft
    );

    [Get("/v1.0/groups/{groupId}/owners?$select=id,mail,displayName,userPrincipalName")]
    Task<GraphResponse<GraphMember>> GetGroupOwners(
        string groupId,
        [Authorize("Bearer")] string token,
        [Property(ExternalAuthHeaderHandler.IntegrationTypePropertyKey)]
        AccountIntegrationType integrationType = AccountIntegrationType.Microsoft
    );

    [Get("/v1.0/users/{userId}?$select=id,mail,displayName")]
    Task<GraphMember> GetUser(
        string userId,
        [Authorize("Bearer")] string token,
        CancellationToken cancellationToken = default,
        [Property(ExternalAuthHeaderHandler.IntegrationTypePropertyKey)]
        AccountIntegrationType integrationType = AccountIntegrationType.Microsoft

    );

    /// <summary>
    /// Requests any path under the client's base address and returns the same paged shape;
    /// UriFormat.Unescaped makes Refit build the query without escaping it.
    /// </summary>
    [Get("/{path}")]
    [QueryUriFormat(UriFormat.Unescaped)]
    Task<GraphResponse<GraphMember>> GetGroupMembersByNextLink(
        [AliasAs("path")] string path,
        [Authorize("Bearer")] string token,
        [Property(ExternalAuthHeaderHandler.IntegrationTypePropertyKey)]
        AccountIntegrationType integrationType = AccountIntegrationType.Microsoft
    );
}
