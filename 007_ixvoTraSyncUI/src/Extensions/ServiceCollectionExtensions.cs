/*
 * Holds the dependency-injection registrations for the desktop UI. AddUIServices registers view
 * models, windows and UI services, and nearly all of them are singletons. AddClientSideServices
 * registers implementations that forward application interfaces over gRPC through a single
 * ConfigurationDistributorClient. That client's channel is built from the "Grpc" configuration
 * section on first resolve and is then shared by every gRPC-backed service. Some types are
 * registered once as a concrete class and exposed through two interfaces, so both interfaces reach
 * the same instance and the state inside it.
 */
using ixvoTra.Sync.Application;
using ixvoTra.Sync.Application.HttpClients;
using ixvoTra.Sync.Application.Hubs;
using ixvoTra.Sync.Application.Indexing;
using ixvoTra.Sync.Application.Indexing.Scanning;
using ixvoTra.Sync.Application.Indexing.Searchers;
using ixvoTra.Sync.Application.Indexing.Watchers;
using ixvoTra.Sync.Application.OAuth;
using ixvoTra.Sync.Application.OAuth.Providers;
using ixvoTra.Sync.Application.Profile;
using ixvoTra.Sync.Application.Resolvers;
using ixvoTra.Sync.Application.Services;
using ixvoTra.Sync.Application.Settings;
using ixvoTra.Sync.Application.Storages;
using ixvoTra.Sync.Application.SyncIdentities;
using ixvoTra.Sync.Application.UIRefresher;
using ixvoTra.Sync.Application.Versioning;
using static ixvoTra.Sync.Contracts.ConfigurationDistributor;
using ixvoTra.Sync.Domain.Indexing;
using ixvoTra.Sync.UI.Config;
using ixvoTra.Sync.UI.Services;
using ixvoTra.Sync.UI.ViewModels;
using ixvoTra.Sync.UI.ViewModels.Micro;
using ixvoTra.Sync.UI.ViewModels.Pages;
using ixvoTra.Sync.UI.Views;
using Grpc.Net.Client;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;

namespace ixvoTra.Sync.UI.Extensions;

public static class ServiceCollectionExtensions
{
    /// <summary>
    /// Registers the UI layer's services and views, and returns the same collection so calls can be
    /// chained.
    /// </summary>
    public static IServiceCollection AddUIServices(this IServiceCollection services)
    {
        //** VIEW-MODELS **\\
        services.AddSingleton<IVersionService, VersionService>();
        services.AddSingleton<IFileManagerService, FileManagerService>();
        services.AddSingleton<ApplicationViewModel>();
        services.AddSingleton<MainWindow>();
        services.AddSingleton<MainView>();
        services.AddSingleton<MainViewModel>();
        services.AddSingleton<LoginViewModel>();
        services.AddSingleton<StoragesViewModel>();
        services.AddSingleton<LoadingViewModel>();
        services.AddSingleton<StorageViewModel>();
        // This is the only transient here, so each resolve creates a separate
        // StorageItemViewModel; the other view models are shared for the app's lifetime.
        services.AddTransient<StorageItemViewModel>();
        services.AddSingleton<FolderSearchViewModel>();
        services.AddSingleton<MessageSearchViewModel>();
        services.AddSingleton<LocationItemInfoViewModel>();

        //** SERVICES **\\
        services.AddSingleton<NotificationService>();
        // These two interfaces resolve the concrete singleton instead of being registered with
        // NotificationService as the implementation, which would build a separate instance per
        // interface. Going through the concrete type means whatever is set up through
        // INotificationServiceSetup is seen by users of INotificationService.
        services.AddSingleton<INotificationService>(s => s.GetRequiredService<NotificationService>());
        services.AddSingleton<INotificationServiceSetup>(s => s.GetRequiredService<NotificationService>());
        services.AddSingleton<IPageSwitcherService, PageSwitcherService>();
        services.AddSingleton<FolderPicker>();
        // The same pattern as the notification service: the picker and its setup interface share
        // one FolderPicker instance.
        services.AddSingleton<IFolderPicker>(s => s.GetRequiredService<FolderPicker>());
        services.AddSingleton<IFolderPickerSetup>(s => s.GetRequiredService<FolderPicker>());

        return services;
    }

    /// <summary>
    /// Wires the application interfaces to gRPC-backed client implementations, and needs the
    /// configuration to bind the gRPC options.
    /// </summary>
    public static IServiceCollection AddClientSideServices(this IServiceCollection services,
        IConfiguration configuration)
    {
        // Binds the "Grpc" section to GrpcConfig; its BaseUrl is read only when the gRPC client is
        // first resolved.
        services.Configure<GrpcConfig>(configuration.GetSection("Grpc"));

        services.AddSingleton<IOAuthSettingsService, OAuthSettingsServiceClientImpl>();
        services.AddSingleton<ISyncIdentityService, SyncIdentityServiceImpl>();
        services.AddSingleton<IFetchClient, FetchClientImpl>();
        services.AddSingleton<IAutoIndexingService, AutoIndexingServiceImpl>();
        // The factory runs once, on the first resolve, so one GrpcChannel to BaseUrl is created
        // and reused by every service that takes this client.
        services.AddSingleton<ConfigurationDistributorClient>(s =>
        {
            var grpcConfig = s.GetRequiredService<IOptions<GrpcConfig>>().Value;
            var channel = GrpcChannel.ForAddress(grpcConfig.BaseUrl);
            var client = new ConfigurationDistributorClient(channel);
            
            return client;
        });
        services.AddSingleton<IAccessTokenProvider, AccessTokenProviderImpl>();
        services.AddSingleton<IFetchHub, FetchHubClientImpl>();
        services.AddSingleton<IStoragesService, StoragesServiceClientImpl>();
        services.AddSingleton<IStorageWatcherService, StorageWatcherClientImpl>();
        services.AddSingleton<IIndexManager, IndexManagerClientImpl>();
        services.AddSingleton<IScanningService, ScanningServiceClientImpl>();
        services.AddSingleton<ISearcherFactory, SearcherFactoryClientImpl>();
        services.AddSingleton<IFolderSearcher, FolderSearcherClientImpl>();
        services.AddSingleton<IMessageSearcher, MessagesSearcherClientImpl>();
        services.AddSingleton<IIndexCountsService, IndexCountsServiceClientImpl>();
        services.AddSingleton<IProfileService, ProfileServiceClientImpl>();
        services.AddSingleton<IUIRefresherService, UIRefresherServiceImpl>();
        services.AddSingleton<ICloudStorageProviderContext, CloudStorageProviderContextImpl>();

        //** RESOLVERS **\\
        services.AddTransient<IDirectoryAclResolver, DirectoryAclResolverImpl>();

        //** REACTIVES **\\
        services.AddTransient<FetchHubConnectionStateStream>();
        services.AddTransient<StoragesRefreshStream>();

        return services;
    }
}
