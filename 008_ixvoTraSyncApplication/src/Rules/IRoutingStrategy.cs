namespace ixvoTra.Sync.Application.Rules;

/// <summary>
/// Any routing strategy; callers tell rule and conversation strategies apart by their interfaces.
/// </summary>
internal interface IRoutingStrategy
{
}
