/*
 * Copies OAuth token details field by field between the protobuf message and the domain model. The
 * creation time travels as a protobuf Timestamp, which holds a UTC instant, so ToDateTimeOffset
 * returns it with a zero offset and the original offset is lost.
 */
using ixvoTra.Sync.Domain.OAuth;
using Google.Protobuf.WellKnownTypes;

namespace ixvoTra.Sync.Contracts.Extensions;

public static class OAuthInfoExtensions
{
    public static OAuthInfo ToDomain(this OAuthInfoProto self)
    {
        return new OAuthInfo
        {
            AccessToken = self.AccessToken,
            RefreshToken = self.RefreshToken,
            ClientId = self.ClientId,
            ClientSecret = self.ClientSecret,
            ExpiresIn = self.ExpiresIn,
            TokenType = self.TokenType,
            CreationTime = self.CreationTime.ToDateTimeOffset(),
            RedirectUri = self.RedirectUri
        };
    }

    public static OAuthInfoProto ToProto(this OAuthInfo self)
    {
        // A null refresh token is sent as an empty string and comes back as empty, not null.
        return new OAuthInfoProto
        {
            AccessToken = self.AccessToken,
            RefreshToken = self.RefreshToken ?? string.Empty,
            ClientId = self.ClientId,
            ClientSecret = self.ClientSecret,
            ExpiresIn = self.ExpiresIn,
            TokenType = self.TokenType,
            CreationTime = Timestamp.FromDateTimeOffset(self.CreationTime),
            RedirectUri = self.RedirectUri
        };
    }
}
