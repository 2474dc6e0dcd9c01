/*
 * Refit generates a typed HTTP client from this interface for the SharePoint v2.0 REST endpoints:
 * drives, sites, items, content and permissions. Each method builds a URL relative to the client's
 * base address and sends the token as an "Authorization: Bearer" header. ServiceEndpoint and
 * IntegrationType go in as request properties, so they travel with the HttpRequestMessage to
 * message handlers but are not sent on the wire. Site-scoped methods reach a site's default drive
 * through sites/{domain}/drive, while drive-scoped methods take an explicit driveId. Collection
 * endpoints return a single GraphResponse page, and GetItemsChildrenByNextLink fetches later
 * pages.
 */
using ixvoTra.Sync.Shared.AccountIntegrations;
using ixvoTra.Sync.Shared.Graph;
using ixvoTra.Sync.Storages.Providers.SharePoint;
using ixvoTra.Sync.Storages.Providers.SharePoint.Permissions;
using Refit;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;

namespace ixvoTra.Sync.Storages.HttpClients;

/// <summary>
/// Every method defaults integrationType to AccountIntegrationType.SharePoint, so a caller working
/// with another integration type must pass it explicitly. The value reaches only the handlers,
/// through the request properties, and never the URL.
/// </summary>
public interface ISharePointClient
{
    #region Drive

    /// <summary>
    /// Fetches drive metadata by drive id alone, with no site segment, and maps it to
    /// SharePointDriveItem rather than to an item.
    /// </summary>
    [Get("/_api/v2.0/drives/{driveId}")]
    Task<SharePointDriveItem>
    GetDriveById
    (
        [AliasAs("driveId")] string driveId,
        [Authorize("Bearer")] string token,
        [Property("ServiceEndpoint")] string serviceEndpoint,
        [Property("IntegrationType")] AccountIntegrationType integrationType = AccountIntegrationType.SharePoint
    );

    /// <summary>
    /// Retrieves the root item from the specified drive, including its expanded list item.
    /// </summary>
    [Get("/_api/v2.0/drives/{driveId}/root?$expand=listItem")]
    Task<SharePointItem>
    GetRootItemFromDrive
    (
        [AliasAs("driveId")] string driveId,
        [Authorize("Bearer")] string token,
        [Property("ServiceEndpoint")] string serviceEndpoint,
        [Property("IntegrationType")] AccountIntegrationType integrationType = AccountIntegrationType.SharePoint
    );

    #endregion

    #region Sites

    /// <summary>
    /// The domain value fills the site segment of the path. As a Refit path parameter it is
    /// URL-escaped, so characters such as slashes are percent-encoded.
    /// </summary>
    [Get("/_api/v2.0/sites/{domain}")]
    Task<SharePointItem>
    GetSite
    (
        [AliasAs("domain")] string domain,
        [Authorize("Bearer")] string token,
        [Property("ServiceEndpoint")] string serviceEndpoint,
        [Property("IntegrationType")] AccountIntegrationType integrationType = AccountIntegrationType.SharePoint
    );

    /// <summary>
    /// $select trims each site to name, id, title, webUrl and siteCollection, and search=* asks for
    /// sites without a keyword filter. Only one page comes back per call; further pages go through
    /// GetItemsChildrenByNextLink&lt;SharePointItem&gt;.
    /// </summary>
    [Get("/_api/v2.0/sites?$select=name,id,title,webUrl,siteCollection&search=*")]
    Task<GraphResponse<SharePointItem>>
    GetSites
    (
        [Authorize("Bearer")] string token,
        [Property("ServiceEndpoint")] string serviceEndpoint,
        [Property("IntegrationType")] AccountIntegrationType integrationType = AccountIntegrationType.SharePoint
    );

    #endregion

    #region Items

    /// <summary>
    /// Lists the top-level children of the drive root with listItem expanded, returning a single
    /// GraphResponse page per request.
    /// </summary>
    [Get("/_api/v2.0/drives/{driveId}/root/children?$expand=listItem")]
    Task<GraphResponse<SharePointItem>>
    GetRootItemsFromDrive
    (
        [AliasAs("driveId")] string driveId,
        [Authorize("Bearer")] string token,
        [Property("ServiceEndpoint")] string serviceEndpoint,
        [Property("IntegrationType")] AccountIntegrationType integrationType = AccountIntegrationType.SharePoint
    );

    /// <summary>
    /// Addresses an item by its path below the drive root with the root:/path form, inserting the
    /// path value after "root:/" and expanding listItem.
    /// </summary>
    [Get("/_api/v2.0/drives/{driveId}/root:/{path}?$expand=listItem")]
    Task<SharePointItem>
    GetItemFromDrive
    (
        [AliasAs("driveId")] string driveId,
        [AliasAs("path")] string path,
        [Authorize("Bearer")] string token,
        [Property("ServiceEndpoint")] string serviceEndpoint,
        [Property("IntegrationType")] AccountIntegrationType integrationType = AccountIntegrationType.SharePoint
    );

    /// <summary>
    /// Lists the children of a folder by item id, with listItem expanded. It does for deeper levels
    /// what GetRootItemsFromDrive does at the root.
    /// </summary>
    [Get("/_api/v2.0/drives/{driveId}/items/{itemId}/children?$expand=listItem")]
    Task<GraphResponse<SharePointItem>>
    GetItemsChildren
    (
        [AliasAs("driveId")] string driveId,
        [AliasAs("itemId")] string itemId,
        [Authorize("Bearer")] string token,
        [Property("ServiceEndpoint")] string serviceEndpoint,
        [Property("IntegrationType")] AccountIntegrationType integrationType = AccountIntegrationType.SharePoint
    );

    #endregion

    #region SiteDrive

    /// <summary>
    /// Resolves the site's default drive, which is the drive that every sites/{domain}/drive method
    /// in this interface works on implicitly.
    /// </summary>
    [Get("/_api/v2.0/sites/{domain}/drive")]
    Task<SharePointDriveItem>
    GetDefaultDrive
    (
        [AliasAs("domain")] string domain,
        [Authorize("Bearer")] string token,
        [Property("ServiceEndpoint")] string serviceEndpoint,
        [Property("IntegrationType")] AccountIntegrationType integrationType = AccountIntegrationType.SharePoint
    );

    /// <summary>
    /// Lists the site's drives as one GraphResponse page, whereas GetDefaultDrive returns only the
    /// default drive.
    /// </summary>
    [Get("/_api/v2.0/sites/{domain}/drives")]
    Task<GraphResponse<SharePointDriveItem>>
    GetDrives
    (
        [AliasAs("domain")] string domain,
        [Authorize("Bearer")] string token,
        [Property("ServiceEndpoint")] string serviceEndpoint,
        [Property("IntegrationType")] AccountIntegrationType integrationType = AccountIntegrationType.SharePoint
    );

    /// <summary>
    /// Fetches one drive of a site, scoped by both domain and driveId, whereas GetDriveById needs
    /// only the drive id.
    /// </summary>
    [Get("/_api/v2.0/sites/{domain}/drives/{driveId}")]
    Task<SharePointDriveItem>
    GetDrive
    (
        [AliasAs("domain")] string domain,
        [AliasAs("driveId")] string driveId,
        [Authorize("Bearer")] string token,
        [Property("ServiceEndpoint")] string serviceEndpoint,
        [Property("IntegrationType")] AccountIntegrationType integrationType = AccountIntegrationType.SharePoint
    );

    #endregion

    #region Content

    /// <summary>
    /// Downloads the content of the specified item from a site's drive.
    /// </summary>
    [Get("/_api/v2.0/sites/{domain}/drive/items/{itemId}/content")]
    Task<Stream>
    DownloadContentFromSite
    (
        [AliasAs("domain")] string domain,
        [AliasAs("itemId")] string itemId,
        [Authorize("Bearer")] string token,
        [Property("ServiceEndpoint")] string serviceEndpoint,
        [Property("IntegrationType")] AccountIntegrationType integrationType = AccountIntegrationType.SharePoint
    );

    /// <summary>
    /// Downloads the content of the specified item from a drive.
    /// </summary>
    [Get("/_api/v2.0/drives/{driveId}/items/{itemId}/content")]
    Task<Stream>
    DownloadContentFromDrive
    (
        [AliasAs("driveId")] string driveId,
        [AliasAs("itemId")] string itemId,
        [Authorize("Bearer")] string token,
        [Property("ServiceEndpoint")] string serviceEndpoint,
        [Property("IntegrationType")] AccountIntegrationType integrationType = AccountIntegrationType.SharePoint
    );

    /// <summary>
    /// POSTs CreateFolderSharePointRequest, serialized by Refit's content serializer, to the
    /// children of itemId in the site's default drive. It returns the item that the server created.
    /// </summary>
    [Post("/_api/v2.0/sites/{domain}/drive/items/{itemId}/children")]
    Task<SharePointItem>
    CreateItemInSiteDrive
    (
        [AliasAs("domain")] string domain,
        [AliasAs("itemId")] string itemId,
        [Body] CreateFolderSharePointRequest body,
        [Authorize("Bearer")] string token,
        [Property("ServiceEndpoint")] string serviceEndpoint,
        [Property("IntegrationType")] AccountIntegrationType integrationType = AccountIntegrationType.SharePoint
    );

    /// <summary>
    /// Makes the same creation call as CreateItemInSiteDrive, but against an explicit drive instead
    /// of the site's default drive.
    /// </summary>
    [Post("/_api/v2.0/drives/{driveId}/items/{itemId}/children")]
    Task<SharePointItem>
    CreateItemInDrive
    (
        [AliasAs("driveId")] string driveId,
        [AliasAs("itemId")] string itemId,
        [Body] CreateFolderSharePointRequest body,
        [Authorize("Bearer")] string token,
        [Property("ServiceEndpoint")] string serviceEndpoint,
        [Property("IntegrationType")] AccountIntegrationType integrationType = AccountIntegrationType.SharePoint
    );

    /// <summary>
    /// Retrieves the specified item from a site's drive, including its expanded list item.
    /// </summary>
    [Get("/_api/v2.0/sites/{domain}/drive/items/{itemId}?$expand=listItem")]
    Task<SharePointItem>
    GetItemFromSiteDrive
    (
        [AliasAs("domain")] string domain,
        [AliasAs("itemId")] string itemId,
        [Authorize("Bearer")] string token,
        [Property("ServiceEndpoint")] string serviceEndpoint,
        [Property("IntegrationType")] AccountIntegrationType integrationType = AccountIntegrationType.SharePoint
    );

    /// <summary>
    /// Retrieves the specified item from a drive, including its expanded list item.
    /// </summary>
    [Get("/_api/v2.0/drives/{driveId}/items/{itemId}?$expand=listItem")]
    Task<SharePointItem>
    GetItemFromDriveById
    (
        [AliasAs("driveId")] string driveId,
        [AliasAs("itemId")] string itemId,
        [Authorize("Bearer")] string token,
        [Property("ServiceEndpoint")] string serviceEndpoint,
        [Property("IntegrationType")] AccountIntegrationType integrationType = AccountIntegrationType.SharePoint
    );

    #endregion

    #region Team

    /// <summary>
    /// Sends a generic GET to a relative path the caller builds, adding the per-call headers from
    /// the dictionary, and maps the reply to SharePointResponse.
    /// QueryUriFormat(UriFormat.Unescaped) makes Refit format the query part of the final URI
    /// unescaped.
    /// </summary>
    [Get("/{path}")]
    [QueryUriFormat(UriFormat.Unescaped)]
    Task<SharePointResponse>
      GetSiteGroupMembers
    (
        [AliasAs("path")] string path,
        [HeaderCollection] IDictionary<string, string> headers,
        [Authorize("Bearer")] string token,
        [Property("ServiceEndpoint")] string serviceEndpoint,
        [Property("IntegrationType")] AccountIntegrationType integrationType = AccountIntegrationType.SharePoint
    );

    #endregion

    #region Drive Sites Additional Methods

    /// <summary>
    /// Follows a paging link: the caller passes the relative path of the next page and chooses T to
    /// match the page's item type. For example, T is SharePointItem for children pages or
    /// SharePointPermission for permission pages. As in GetSiteGroupMembers, the query part is
    /// formatted unescaped.
    /// </summary>
    [Get("/{path}")]
    [QueryUriFormat(UriFormat.Unescaped)]
    Task<GraphResponse<T>>
    GetItemsChildrenByNextLink<T>
    (
        [AliasAs("path")] string path,
        [Authorize("Bearer")] string token,
        [Property("ServiceEndpoint")] string serviceEndpoint,
        [Property("IntegrationType")] AccountIntegrationType integrationType = AccountIntegrationType.SharePoint
    );

    /// <summary>
    /// Uploads a file to a site's drive.
    /// </summary>
    [Put("/_api/v2.0/sites/{domain}/drive/items/{itemId}:/{name}:/content")]
    Task<SharePointItem>
    UploadFileToSiteDrive
    (
        [AliasAs("domain")] string domain,
        [AliasAs("itemId")] string itemId,
        [AliasAs("name")] string name,
        StreamContent stream,
        [Authorize("Bearer")] string token,
        [Property("ServiceEndpoint")] string serviceEndpoint,
        [Property("IntegrationType")] AccountIntegrationType integrationType = AccountIntegrationType.SharePoint
    );

    /// <summary>
    /// Uploads a file to a drive.
    /// </summary>
    [Put("/_api/v2.0/drives/{driveId}/items/{itemId}:/{name}:/content")]
    Task<SharePointItem>
    UploadFileToDrive
    (
        [AliasAs("driveId")] string driveId,
        [AliasAs("itemId")] string itemId,
        [AliasAs("name")] string name,
        StreamContent stream,
        [Authorize("Bearer")] string token,
        [Property("ServiceEndpoint")] string serviceEndpoint,
        [Property("IntegrationType")] AccountIntegrationType integrationType = AccountIntegrationType.SharePoint
    );

    #endregion

    #region Permissions

    /// <summary>
    /// Reads the permission entries of an item in the site's default drive, one page per call.
    /// Further pages are reachable through GetItemsChildrenByNextLink&lt;SharePointPermission&gt;.
    /// </summary>
    [Get("/_api/v2.0/sites/{domain}/drive/items/{itemId}/permissions")]
    Task<GraphResponse<SharePointPermission>>
    GetPermissionsFromSiteDrive
    (
        [AliasAs("domain")] string domain,
        [AliasAs("itemId")] string itemId,
        [Authorize("Bearer")] string token,
        [Property("ServiceEndpoint")] string serviceEndpoint,
        [Property("IntegrationType")] AccountIntegrationType integrationType = AccountIntegrationType.SharePoint
    );

    /// <summary>
    /// Does the same as GetPermissionsFromSiteDrive, but on a drive given by an explicit driveId.
    /// </summary>
    [Get("/_api/v2.0/drives/{driveId}/items/{itemId}/permissions")]
    Task<GraphResponse<SharePointPermission>>
    GetPermissionsFromDrive
    (
        [AliasAs("driveId")] string driveId,
        [AliasAs("itemId")] string itemId,
        [Authorize("Bearer")] string token,
        [Property("ServiceEndpoint")] string serviceEndpoint,
        [Property("IntegrationType")] AccountIntegrationType integrationType = AccountIntegrationType.SharePoint
    );

    #endregion
}
