/*
 * Starts the sync host as an ASP.NET Core web application that can also run as a Windows service
 * and serves a configurator over gRPC with reflection. Directories and the daily rolling log are
 * prepared first. Services are then registered from the common, service and server-side layers.
 * Version info is set once the host is built, and Run blocks until shutdown.
 */
namespace ixvoTra.Sync.WindowsService;

using ixvoTra.Sync.Application;
using ixvoTra.Sync.Application.Extensions;
using ixvoTra.Sync.Application.Versioning;
using ixvoTra.Sync.Host.Common.Services;
using Extensions;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Hosting.WindowsServices;
using Serilog;
using Serilog.Events;

public class Program {
	private static void Main(string[] args) {
		ApplicationConstants.EnsureDirectories();

		Application.Logger.LoggerStartup.Init(true, ApplicationConstants.LogServiceFilePath, RollingInterval.Day);

		WebApplicationOptions options = new() {
			Args = args,
			ContentRootPath = WindowsServiceHelpers.IsWindowsService()
				? AppContext.BaseDirectory
				: null
		};

		WebApplicationBuilder builder = WebApplication.CreateBuilder(options);

		// Every registration must resolve when the host is built, not at the first call.
		builder.Host.UseDefaultServiceProvider(serviceProviderOptions => {
			serviceProviderOptions.ValidateOnBuild = true;
		});

		builder.Host.UseWindowsService(serviceOptions => {
			serviceOptions.ServiceName = "ixvoTra.Sync";
		});

		// Register services from different layers
		builder.Host.ConfigureServices((context, services) => {
			services.AddCommonServices(context.Configuration)
				.AddWindowsServiceServices()
				.AddServerSideServices(context.Configuration);
		});

		WebApplication app = builder.Build();

		// Map gRPC service
		app.MapGrpcService<ConfiguratorGrpcService>();

		// Set version info for all services
		app.Services.GetRequiredService<IVersionService>().SetVersion();

		// Map Reflection service
		app.MapGrpcReflectionService();

		app.Run();

		// Runs only after Run returns, flushing buffered Serilog events on shutdown.
		Log.CloseAndFlush();
	}
}
