/*
 * Kinds of path rule a user can choose, numbered from 1.
 */
namespace ixvoTra.Sync.Domain.HttpClients.Models;

public enum PathRuleUserOptionType
{
    PatternRule = 1,
    BracketRule = 2,
    FolderNameRule = 3,
    BasicWordMatchRule = 4,
    EmailAddressMatchRule = 5
}
