/*
 * Account integration kinds, numbered from one, so default zero names none.
 */
namespace ixvoTra.Sync.Shared.AccountIntegrations;

public enum AccountIntegrationType
{
    Microsoft = 1,
    Google = 2,
    Autodesk = 3,
    Egnyte = 4,
    SharePoint = 5
}
