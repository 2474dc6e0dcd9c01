/*
 * Holds three case-insensitive, string-keyed tables of ACL identities and results.
 */
using System;
using System.Collections.Generic;
using ixvoTra.Sync.Domain.Acl;

namespace ixvoTra.Sync.Storages.Providers.SharePoint
{
    public sealed class SharePointAclCache
    {
        public SharePointAclCache(SharePointAclCache sharedCache = null)
        {
            // Passing another cache reuses its GraphGroups and Users dictionary instances, so
            // entries added through either cache are seen by both, while SiteGroups below is
            // always a new table for this instance.
            GraphGroups = sharedCache?.GraphGroups ?? new Dictionary<string, List<AclIdentity>>(StringComparer.OrdinalIgnoreCase);
            SiteGroups = new Dictionary<string, AclResult>(StringComparer.OrdinalIgnoreCase);
            Users = sharedCache?.Users ?? new Dictionary<string, AclIdentity>(StringComparer.OrdinalIgnoreCase);
        }

        public Dictionary<string, List<AclIdentity>> GraphGroups { get; }
        public Dictionary<string, AclResult> SiteGroups { get; }
        public Dictionary<string, AclIdentity> Users { get; }
    }
}
