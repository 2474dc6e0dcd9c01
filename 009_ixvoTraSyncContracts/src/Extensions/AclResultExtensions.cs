/*
 * Converts ACL results between the protobuf messages and the domain model in both directions. The
 * public pair copies the everyone flag, the identities, the errors and the warnings, and the
 * private pair converts each identity. Blank names and emails become null on the way in, and null
 * becomes an empty string on the way out, because protobuf string fields cannot hold null.
 */
using ixvoTra.Sync.Domain.Acl;

namespace ixvoTra.Sync.Contracts.Extensions;

public static class AclResultExtensions
{
    public static AclResult ToDomain(this AclResultProto self)
    {
        var aclResult = new AclResult();
       
        if (self.IsAvailableToEveryone)
        {
            aclResult.MarkAsAvailableToEveryone();
        }
        aclResult.AddRange(self.Identities.Select(ToDomain));
        aclResult.AddErrors(self.Errors);
        aclResult.AddWarnings(self.Warnings);
        
        return aclResult;
    }

    public static AclResultProto ToProto(this AclResult self)
    {
        var aclResultProto = new AclResultProto
        {
            IsAvailableToEveryone = self.IsAvailableToEveryone
        };
        aclResultProto.Identities.AddRange(self.Identities.Select(ToProto));
        aclResultProto.Errors.AddRange(self.Errors!);
        aclResultProto.Warnings.AddRange(self.Warnings!);
        
        return aclResultProto;
    }
    
    private static AclIdentity ToDomain(this AclIdentityProto self)
    {
        // A whitespace-only value such as "  " turns into null here, so after a round trip it
        // comes back as an empty string.
        var name = string.IsNullOrWhiteSpace(self.Name) ? null : self.Name;
        var email = string.IsNullOrWhiteSpace(self.Email) ? null : self.Email;
        return new AclIdentity(self.Id, name, email, self.PermissionLevels);
    }

    private static AclIdentityProto ToProto(this AclIdentity self)
    {
        var identityProto = new AclIdentityProto
        {
            Id = self.Id
        };
        identityProto.Name = self.Name ?? string.Empty;
        identityProto.Email = self.Email ?? string.Empty;
        identityProto.PermissionLevels.AddRange(self.PermissionLevels!);
        return identityProto;
    }
}
