using ixvoTra.Sync.Contracts;
using ixvoTra.Sync.Domain.HttpClients.Models;

namespace ixvoTra.Sync.Contracts.Extensions;

public static class UserProfileExtensions
{
    public static UserProfile ToDomain(this UserProfileProto self) => new UserProfile()
    {
        Email = self.Email,
        ExtraProperties = self.ExtraProperties.ToDomain(),
        Id = Guid.Parse(self.Id),
    };

    public static UserProfileProto ToProto(this UserProfile self) => new UserProfileProto()
    {
        Email = self.Email,
        ExtraProperties = self.ExtraProperties.ToProto(),
        Id = self.Id.ToString(),
    };
}
