using ixvoTra.Sync.Shared.AccountIntegrations;

namespace ixvoTra.Sync.Application.Hubs.Models;

/// <summary>
/// Sent by the server when the integration of this type was locked elsewhere.
/// </summary>
public class IntegrationLockedEvent
{
    public AccountIntegrationType IntegrationType { get; set; }
}
