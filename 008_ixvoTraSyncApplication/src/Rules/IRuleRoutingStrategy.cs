/*
 * Rule-based routing: IsApplicable tests a path rule, and Execute produces routing output for it
 * synchronously.
 */
using ixvoTra.Sync.Application.Rules;
using ixvoTra.Sync.Domain.HttpClients.Models;

namespace ixvoTra.Sync.Application.Rules;

internal interface IRuleRoutingStrategy : IRoutingStrategy
{
    bool IsApplicable(PathRuleDto rule);

    RoutingOutput Execute(SaveMessageDto saveMessageDto, PathRuleDto rule);
}
