/*
 * Sets the version and returns a common info string.
 */
namespace ixvoTra.Sync.Application.Versioning;

public interface IVersionService
{
    string GetCommonInfo();
    void SetVersion();
}
