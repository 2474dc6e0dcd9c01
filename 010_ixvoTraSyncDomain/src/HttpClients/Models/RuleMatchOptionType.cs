/*
 * Whether a rule matches partially or exactly; zero is unnamed.
 */
namespace ixvoTra.Sync.Domain.HttpClients.Models;

public enum RuleMatchOptionType
{
    Partial = 1,
    Exact = 2
}
