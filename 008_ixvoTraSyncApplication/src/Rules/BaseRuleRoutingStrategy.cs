/*
 * Abstract base that leaves rule selection and execution to each concrete routing strategy.
 */
using ixvoTra.Sync.Domain.HttpClients.Models;

namespace ixvoTra.Sync.Application.Rules;

internal abstract class BaseRuleRoutingStrategy : IRuleRoutingStrategy
{
	public abstract bool IsApplicable(PathRuleDto rule);

	public abstract RoutingOutput Execute(SaveMessageDto saveMessageDto, PathRuleDto rule);
}
