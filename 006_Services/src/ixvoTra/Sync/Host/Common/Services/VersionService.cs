/*
 * Formats version text from the version value held by the base class and wraps the base version
 * setup so that its failures are logged instead of thrown.
 */
using ixvoTra.Sync.Application.Versioning;
using Microsoft.Extensions.Logging;
using System.Text;
using ixvoTra.Sync.Shared.Extensions;

namespace ixvoTra.Sync.Host.Common.Services;

public class VersionService : VersionServiceBase
{
    private readonly ILogger<VersionService> _logger;

    public VersionService(ILogger<VersionService> logger)
    {
        _logger = logger;
    }

    public override string GetCommonInfo()
    {
        var sb = new StringBuilder();

        // With a base version of 1.32.85, this returns "v1.32.85".
        sb.Append($"v{_version}");

        return sb.ToString();
    }

    public override void SetVersion()
    {
        try
        {
            base.SetVersion();
        }
        catch (Exception ex)
        {
            // The exception is swallowed here, so a failed SetVersion never reaches the caller.
            _logger.Error(ex);
        }
    }
}
