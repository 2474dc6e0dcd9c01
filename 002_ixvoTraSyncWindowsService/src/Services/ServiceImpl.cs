/*
 * Logs start-up in Windows Service mode with version info, and logs again when the host cancels
 * the stopping token; it does no ongoing work.
 */
namespace ixvoTra.Sync.WindowsService.Services;

using ixvoTra.Sync.Application.Versioning;
using ixvoTra.Sync.Shared.Extensions;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

internal class ServiceImpl : BackgroundService {
	private readonly ILogger<ServiceImpl> _logger;
	private readonly IVersionService _versionService;

	public ServiceImpl(ILogger<ServiceImpl> logger, IVersionService versionService) {
		_logger = logger;
		_versionService = versionService;
	}

	protected override Task ExecuteAsync(CancellationToken stoppingToken) {
		_logger.Info($"Application is running in Windows Service mode, {_versionService.GetCommonInfo()}");

		// Register cancellation logging callback
		stoppingToken.Register(() => {
			_logger.Info($"Windows Service is shutting down{Environment.NewLine}");
		});

		// ExecuteAsync ends at once, but the callback still fires at shutdown because it is tied
		// to the token.
		return Task.CompletedTask;
	}
}
