/*
 * The profile may be null; refresh defaults to false.
 */
using ixvoTra.Sync.Domain.HttpClients.Models;

namespace ixvoTra.Sync.Application.Profile;

public interface IProfileService
{
    Task<UserProfile?> GetUserProfileAsync(bool refresh = false, CancellationToken cancellationToken = default);
}
