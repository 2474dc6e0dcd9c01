using ixvoTra.Sync.Domain.Helpers;
using ixvoTra.Sync.Shared.Extensions;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace ixvoTra.Sync.Application.SyncIdentities;

/// <summary>
/// Keeps this agent's instance id in the "instance" file, so the id stays the same across
/// restarts. The file is read, or written with a new id, on start or on the first request.
/// </summary>
public class SyncIdentityService : ISyncIdentityService, IHostedService
{
    private readonly ILogger<SyncIdentityService> _logger;
    private readonly object _sync = new();
    private Guid? _instanceId;

    public SyncIdentityService(ILogger<SyncIdentityService> logger)
    {
        _logger = logger;
    }

    public Guid GetInstanceId()
    {
        lock (_sync)
        {
            return _instanceId ??= LoadOrCreate();
        }
    }

    public Task<string> GetShortInstanceIdAsString()
    {
        return Task.FromResult(SyncIdentityHelper.GetShortInstanceIdAsString(GetInstanceId()));
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        var instanceId = GetInstanceId();
        _logger.Info($"Instance id: {instanceId}");
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;

    private Guid LoadOrCreate()
    {
        var filePath = ApplicationConstants.SyncIdentityFilePath;

        if (File.Exists(filePath))
        {
            // A file that does not hold a Guid is replaced by a new id below.
            if (Guid.TryParse(File.ReadAllText(filePath).Trim(), out var storedId))
            {
                return storedId;
            }

            _logger.Warning($"Instance file \"{filePath}\" holds no valid id, a new one is created");
        }

        var instanceId = Guid.NewGuid();
        Directory.CreateDirectory(Path.GetDirectoryName(filePath)!);
        File.WriteAllText(filePath, instanceId.ToString());

        return instanceId;
    }
}
