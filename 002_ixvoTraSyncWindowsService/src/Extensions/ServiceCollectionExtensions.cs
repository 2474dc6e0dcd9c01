namespace ixvoTra.Sync.WindowsService.Extensions;

using ixvoTra.Sync.Application.Extensions;
using ixvoTra.Sync.Application.Services;
using ixvoTra.Sync.Application.Versioning;
using ixvoTra.Sync.Host.Common.Services;
using Microsoft.Extensions.DependencyInjection;
using Services;

internal static class ServiceCollectionExtensions {
	internal static IServiceCollection AddWindowsServiceServices(this IServiceCollection services) {
		// Register common services
		services.AddPlatformDirectoryAcl();

		// Register version service
		services.AddSingleton<IVersionService, VersionService>();

		// Register file manager
		services.AddSingleton<IFileManagerService, FileManagerService>();

		// Register background mode service
		services.AddHostedService<ServiceImpl>();

		// Register gRPC services
		services.AddGrpc();
		// The reflection registration pairs with the MapGrpcReflectionService call in Program,
		// which needs these services in the built container.
		services.AddGrpcReflection();

		return services;
	}
}
