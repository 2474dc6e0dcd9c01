using System.Text;
using ixvoTra.Sync.Application.Versioning;
using ixvoTra.Sync.Shared.Extensions;
using ixvoTra.Sync.UI.Extensions;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace ixvoTra.Sync.UI.Services;

/// <summary>
/// Builds the version summary for the UI. It prefixes the version with "Client" or "Standalone"
/// according to the "mode" setting, and wraps the base version setup so that errors are logged
/// instead of thrown.
/// </summary>
internal class VersionService : VersionServiceBase
{
    private readonly IConfiguration configuration;
    private readonly ILogger<VersionService> logger;

    public VersionService(IConfiguration configuration, ILogger<VersionService> logger)
    {
        this.configuration = configuration;
        this.logger = logger;
    }

    public override string GetCommonInfo()
    {
        var stringBuilder = new StringBuilder();

        // Only a "mode" value of exactly "client" gives "Client", so the result reads "Client, v"
        // or "Standalone, v" followed by _version.
        stringBuilder.Append($"{(configuration.IsClientMode() ? "Client" : "Standalone")}");
        // _version is the field set by the base SetVersion, so calling this before SetVersion
        // shows whatever that field holds by default.
        stringBuilder.Append($", v{_version}");

        return stringBuilder.ToString();
    }

    public override void SetVersion()
    {
        // Any exception from the base setup is logged and swallowed, so startup goes on and
        // _version keeps whatever value it had.
        try
        {
            base.SetVersion();
        }
        catch (Exception e)
        {
            logger.Error(e);
        }
    }
}
