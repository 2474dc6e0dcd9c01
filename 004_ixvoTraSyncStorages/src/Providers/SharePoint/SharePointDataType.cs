/*
 * Defines the JSON shapes read from SharePoint REST responses, plus an item identifier that
 * travels as an opaque Base64 string. A response's "d" envelope holds one page of site-group
 * members and an optional link to the next page. ToString serializes a SharePointItemId to JSON,
 * UTF-8 encodes it and wraps it in Base64, and FromString reverses those steps, mapping null to a
 * site-level root.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace ixvoTra.Sync.Storages.Providers.SharePoint
{
    public class SharePointData
    {
        [JsonPropertyName("results")]
        public List<SharePointSiteGroupMember> Results { get; set; } = new();

        /// <summary>
        /// Stays null when the JSON has no "__next" property.
        /// </summary>
        [JsonPropertyName("__next")]
        public string? NextLink { get; set; }
    }

    public class SharePointFolderAspect
    {
    }

    public class SharePointItemId
    {
        public const string RootValue = "root";

        /// <summary>
        /// System.Text.Json uses this parameterless constructor in FromString before it sets the
        /// properties.
        /// </summary>
        public SharePointItemId()
        {
        }

        public SharePointItemId(string id, string domain, string? siteLocalPath, string? listItemId, string? driveId, SharePointTypeItem itemType)
        {
            Id = id;
            Domain = domain;
            SiteLocalPath = siteLocalPath;
            ListItemId = listItemId;
            DriveId = driveId;
            Type = itemType;
        }

        public string Id { get; set; }
        public string Domain { get; set; }
        public string? SiteLocalPath { get; set; }
        public string? ListItemId { get; set; }
        public string? DriveId { get; set; }
        public SharePointTypeItem Type { get; set; }

        /// <summary>
        /// A site, or a folder whose Id is "root", counts as read-only. Without JsonIgnore,
        /// ToString writes this value, but it is skipped on read because it has no setter.
        /// </summary>
        public bool IsReadOnly => IsRootFolder || Type == SharePointTypeItem.Site;

        [JsonIgnore]
        public bool IsRootFolder => Type == SharePointTypeItem.Folder && Id == RootValue;

        public static SharePointItemId FromString(string? value)
        {
            // Null yields a Site-typed root, so IsReadOnly is true while IsRootFolder is false,
            // because IsRootFolder needs the Folder type.
            if (value is null)
                return new SharePointItemId(RootValue, RootValue, null, null, null, SharePointTypeItem.Site);

            // Throws FormatException when value is not valid Base64.
            var base64EncodedBytes = Convert.FromBase64String(value);
            var itemAsJson = System.Text.Encoding.UTF8.GetString(base64EncodedBytes);

            // A null deserialization result, as from the JSON literal null, is turned into an
            // explicit exception.
            return System.Text.Json.JsonSerializer.Deserialize<SharePointItemId>(itemAsJson) ?? throw new NullReferenceException();
        }

        public override string ToString()
        {
            var json = System.Text.Json.JsonSerializer.Serialize(this);
            return Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(json));
        }
    }

    public class SharePointListItem
    {
        [JsonPropertyName("id")]
        public string? Id { get; set; }
    }

    public class SharePointResponse
    {
        [JsonPropertyName("d")]
        public SharePointData? Data { get; set; }
    }

    public class SharePointParentReference
    {
        [JsonPropertyName("id")]
        public string? Id { get; set; }
    }

    public class SharePointSiteGroupMember
    {
        [JsonPropertyName("Id")]
        public int Id { get; set; }

        [JsonPropertyName("Email")]
        public string? Email { get; set; }

        [JsonPropertyName("Title")]
        public string? Title { get; set; }

        [JsonPropertyName("LoginName")]
        public string? LoginName { get; set; }

        [JsonPropertyName("PrincipalType")]
        public SharePointPrincipalType PrincipalType { get; set; }
    }
}
