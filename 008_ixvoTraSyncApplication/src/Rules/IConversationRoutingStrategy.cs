/*
 * Produces routing output for a message from license features, asynchronously, with no path rule
 * involved.
 */
using ixvoTra.Sync.Application.Rules;
using ixvoTra.Sync.Domain.HttpClients.Models;

namespace ixvoTra.Sync.Application.Rules;

internal interface IConversationRoutingStrategy : IRoutingStrategy
{
    Task<RoutingOutput> Execute(SaveMessageDto saveMessageDto, IReadOnlyList<LicenseFeature> features);
}
