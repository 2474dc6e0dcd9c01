/*
 * Builds the dependency-injection container for the sync application. AddCommonServices sets up
 * options, logging, caching and a shared keyed lock. AddServerSideServices adds persistence, cloud
 * storage providers, Refit HTTP clients, Lucene indexing, mail routing and the hosted background
 * workers. AddServerSideServices needs IOptions<ServerConfig>, which AddCommonServices registers,
 * and it also needs the directory ACL resolver from one of the AddxxxDirectoryAcl methods. Many
 * registrations give one singleton several interfaces and also start it as a hosted service, so
 * the hosted instance is the same one every consumer gets.
 */
using AsyncKeyedLock;
using ixvoTra.Sync.Application.Attachments;
using ixvoTra.Sync.Application.Handlers;
using ixvoTra.Sync.Application.Heartbeat;
using ixvoTra.Sync.Application.Helpers;
using ixvoTra.Sync.Application.Hubs;
using ixvoTra.Sync.Application.HttpClients;
using ixvoTra.Sync.Application.Indexing;
using ixvoTra.Sync.Application.Indexing.Analyzers;
using ixvoTra.Sync.Application.Indexing.Directories;
using ixvoTra.Sync.Application.Indexing.Enumerators;
using ixvoTra.Sync.Application.Indexing.Enumerators.Egnyte;
using ixvoTra.Sync.Application.Indexing.Enumerators.FileSystem;
using ixvoTra.Sync.Application.Indexing.FileParsers;
using ixvoTra.Sync.Application.Indexing.Jobs;
using ixvoTra.Sync.Application.Indexing.Scanning;
using ixvoTra.Sync.Application.Indexing.Searchers;
using ixvoTra.Sync.Application.Indexing.StorageSubscriptions;
using ixvoTra.Sync.Application.Indexing.Watchers;
using ixvoTra.Sync.Application.Indexing.Writers;
using ixvoTra.Sync.Application.Mail;
using ixvoTra.Sync.Application.OAuth.Providers;
using ixvoTra.Sync.Application.Profile;
using ixvoTra.Sync.Application.Resolvers;
using ixvoTra.Sync.Application.Rules;
using ixvoTra.Sync.Application.Settings;
using ixvoTra.Sync.Application.Signatures;
using ixvoTra.Sync.Application.Storages;
using ixvoTra.Sync.Application.SyncEvents;
using ixvoTra.Sync.Application.SyncIdentities;
using ixvoTra.Sync.Application.UIRefresher;
using ixvoTra.Sync.Domain.Indexing;
using ixvoTra.Sync.EfCore;
using ixvoTra.Sync.Shared.Handlers;
using ixvoTra.Sync.Shared.HttpClients;
using ixvoTra.Sync.Shared.OAuth.Providers;
using ixvoTra.Sync.Shared.Policies;
using ixvoTra.Sync.Shared.Storages;
using ixvoTra.Sync.Storages;
using ixvoTra.Sync.Storages.Core;
using ixvoTra.Sync.Storages.Handlers;
using ixvoTra.Sync.Storages.HttpClients;
using ixvoTra.Sync.Storages.Providers.Autodesk;
using ixvoTra.Sync.Storages.Providers.Egnyte;
using ixvoTra.Sync.Storages.Providers.OneDriveForBusiness;
using ixvoTra.Sync.Storages.Providers.SharePoint;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Polly;
using Quartz;
using Refit;
using Serilog;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Http;

namespace ixvoTra.Sync.Application.Extensions;

/// <summary>
/// Extension methods return the same IServiceCollection, so callers can chain them in any order
/// before the provider is built.
/// </summary>
public static class ServiceCollectionExtensions
{
    /// <summary>
    /// The account management service is a singleton, so every transient Windows resolver shares
    /// one instance.
    /// </summary>
    public static IServiceCollection AddWindowsDirectoryAcl(this IServiceCollection services)
    {
        services.AddSingleton<IWindowsAccountManagement, WindowsAccountManagement>();
        services.AddTransient<IDirectoryAclResolver, WindowsDirectoryAclResolver>();

        return services;
    }

    public static IServiceCollection AddUnrestrictedDirectoryAcl(this IServiceCollection services)
    {
        services.AddTransient<IDirectoryAclResolver, UnrestrictedDirectoryAclResolver>();

        return services;
    }

    /// <summary>
    /// Chooses the resolver at registration time from the running OS. Non-Windows hosts get the
    /// unrestricted resolver and never register IWindowsAccountManagement.
    /// </summary>
    public static IServiceCollection AddPlatformDirectoryAcl(this IServiceCollection services)
    {
        if (!OperatingSystem.IsWindows())
        {
            return services.AddUnrestrictedDirectoryAcl();
        }

        return services.AddWindowsDirectoryAcl();
    }

    public static IServiceCollection AddCommonServices(this IServiceCollection services, IConfiguration configuration)
    {
        services.AddOptions();
        services.AddMemoryCache();
        
        // ValidateOnStart makes host startup fail when IsValid() returns false for the
        // "AttachmentTransfers" section. The error is raised at startup rather than on first use
        // of the options.
        services.AddOptions<AttachmentTransferOptions>()
            .Bind(configuration.GetSection("AttachmentTransfers"))
            .Validate(options => options.IsValid(), "Invalid attachment transfer limits.")
            .ValidateOnStart();

        services.AddHttpClient();
        // Removes every earlier logging provider, so Serilog is the only sink for ILogger output.
        services.AddLogging(l =>
        {
            l.ClearProviders();
            l.AddSerilog();
        });

        services.Configure<ManagerOAuthConfig>(configuration.GetSection("ManagerOAuth"));
        services.Configure<ServerConfig>(configuration.GetSection("Server"));

        services.AddSingleton<IManagerOAuthProvider, ManagerOAuthProvider>();

        // One keyed locker is shared by the whole container, so callers that lock the same string
        // key wait on each other. The library pools up to 20 internal lock objects and creates one
        // up front.
        services.AddSingleton(new AsyncKeyedLocker<string>(o =>
        {
            o.PoolSize = 20;
            o.PoolInitialFill = 1;
        }));

        return services;
    }


    /// <summary>
    /// Resolves configuration-bound URLs lazily, so ServerConfig values are only read when each
    /// HTTP client is first created.
    /// </summary>
    public static IServiceCollection AddServerSideServices(this IServiceCollection services, IConfiguration configuration)
    {
        // Lets Encoding.GetEncoding return legacy code-page encodings such as windows-1252, which
        // .NET does not include by default.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

        services.AddEfCore(ApplicationConstants.DbFilePath);

        services.AddSingleton<IOAuthSettingsService, OAuthSettingsService>();
        services.AddSingleton<ISyncIdentityService, SyncIdentityService>();
        services.AddSingleton<IFetchHub, FetchHub>();
        services.AddSingleton<IMailSaverService, MailSaverService>();
        services.AddSingleton<IStorageSubscriptionService, StorageSubscriptionService>();
        services.AddSingleton<IStoragesService, StoragesService>();

        // Providers are keyed by StorageType, so code that holds a storage type can resolve the
        // matching provider. Each keyed resolve builds a new transient instance.
        services.AddKeyedTransient<ICloudStorageProvider, AutodeskStorageProvider>(StorageType.Autodesk);
        services.AddKeyedTransient<ICloudStorageProvider, SharePointStorageProvider>(StorageType.SharePoint);

        //odfb
        services.AddKeyedTransient<ICloudStorageProvider, OneDriveForBusinessStorageProvider>(StorageType.OneDriveForBusiness);
        // Resolves the same transient instance registered as ICloudStorageProvider under the
        // OneDriveForBusiness key, so both keyed lookups construct OneDriveForBusinessStorageProvider; the
        // cast throws InvalidCastException if that class stops implementing
        // ISharePointStorageProvider.
        services.AddKeyedTransient<ISharePointStorageProvider>(StorageType.OneDriveForBusiness, (s, _) => (ISharePointStorageProvider)s.GetRequiredKeyedService<ICloudStorageProvider>(StorageType.OneDriveForBusiness));

        services.AddKeyedTransient<ICloudStorageProvider, EgnyteStorageProvider>(StorageType.Egnyte);

        // These unkeyed interfaces go through the keyed registrations above, so
        // IAutodeskStorageProvider, ISharePointStorageProvider and IEgnyteStorageProvider each get
        // a new instance of the class registered under their key.
        services.AddTransient<IAutodeskStorageProvider>(s => s.GetRequiredKeyedService<ICloudStorageProvider>(StorageType.Autodesk) as AutodeskStorageProvider);
        services.AddTransient<ISharePointStorageProvider>(s => s.GetRequiredKeyedService<ICloudStorageProvider>(StorageType.SharePoint) as SharePointStorageProvider);
        services.AddTransient<IEgnyteStorageProvider>(s => s.GetRequiredKeyedService<ICloudStorageProvider>(StorageType.Egnyte) as EgnyteStorageProvider);

        // The shared-provider interface returns the same singleton as IAccessTokenProvider, so
        // both views see one token store.
        services.AddSingleton<IAccessTokenProvider, AccessTokenProvider>();
        services.AddSingleton<IAccessTokenSharedProvider>(s => s.GetRequiredService<IAccessTokenProvider>());

        // IHttpClientFactory builds a new handler chain for each pipeline it creates, so
        // delegating handlers added with AddHttpMessageHandler must be transient.
        services.AddTransient<AuthHeaderHandler>();
        services.AddTransient<TenantEndpointHandler>();
        services.AddTransient<ExternalAuthHeaderHandler>();
        services.AddTransient<InstanceIdHeaderHandler>();

        // Refit's default options include a string enum converter (its own type, internal to
        // Refit, which converts any enum); removing it makes enums serialize as their numeric
        // values for every client built with this serializer.
        var serializerOptions = Refit.SystemTextJsonContentSerializer.GetDefaultJsonSerializerOptions();
        var jsonConverter = serializerOptions.Converters.FirstOrDefault(x => x.CanConvert(typeof(StorageType)));

        if (jsonConverter != null)
        {
            serializerOptions.Converters.Remove(jsonConverter);
        }
        
        // Null properties are left out of every request body these clients serialize.
        serializerOptions.DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull;

        // The five Refit clients below share this one serializer instance and therefore the same
        // enum and null handling.
        var serializer = new SystemTextJsonContentSerializer(serializerOptions);

        // Handlers run in the order they are added: InstanceIdHeaderHandler sees each request
        // before AuthHeaderHandler. new Uri throws when ServerConfig.BaseUrl is null or not an
        // absolute URI.
        services.AddRefitClient<IFetchClient>(new RefitSettings(serializer))
            .ConfigureHttpClient((s, c) =>
            {
                var serverConfig = s.GetRequiredService<IOptions<ServerConfig>>();
                c.BaseAddress = new Uri(serverConfig.Value.BaseUrl);
            })
            .AddHttpMessageHandler<InstanceIdHeaderHandler>()
            .AddHttpMessageHandler<AuthHeaderHandler>();

        // The policy handler is added first, so it is the outermost handler. A request it repeats
        // passes through ExternalAuthHeaderHandler again and gets its header applied on each
        // attempt.
        services.AddRefitClient<IGraphClient>(new RefitSettings(serializer))
            .ConfigureHttpClient((s, c) => c.BaseAddress = new Uri(s.GetRequiredService<IOptions<ServerConfig>>().Value.GraphUrl))
            .AddPolicyHandler((sp, _) => HttpPolicies.ThrottlingPolicy(sp.GetRequiredService<ILoggerFactory>().CreateLogger("GraphThrottlingPolicy")))
            .AddHttpMessageHandler<ExternalAuthHeaderHandler>();

        services.AddRefitClient<IAutodeskClient>(new RefitSettings(serializer))
            .ConfigureHttpClient((s, c) => c.BaseAddress = new Uri(s.GetRequiredService<IOptions<ServerConfig>>().Value.AutodeskUrl))
            .AddPolicyHandler((sp, _) => HttpPolicies.ThrottlingPolicy(sp.GetRequiredService<ILoggerFactory>().CreateLogger("AutodeskThrottlingPolicy")))
            .AddHttpMessageHandler<ExternalAuthHeaderHandler>();

        // The base address is fixed here. TenantEndpointHandler sits inside the throttling policy
        // and outside ExternalAuthHeaderHandler, so it sees each attempt before the auth header is
        // added.
        services.AddRefitClient<ISharePointClient>(new RefitSettings(serializer))
            .ConfigureHttpClient(c => c.BaseAddress = new Uri("https://sharepoint.com/"))
            .AddPolicyHandler((sp, _) => HttpPolicies.ThrottlingPolicy(sp.GetRequiredService<ILoggerFactory>().CreateLogger("SharePointThrottlingPolicy")))
            .AddHttpMessageHandler<TenantEndpointHandler>()
            .AddHttpMessageHandler<ExternalAuthHeaderHandler>();

        // Egnyte uses the same handler order as SharePoint: throttling policy, then tenant
        // endpoint, then external auth.
        services.AddRefitClient<IEgnyteClient>(new RefitSettings(serializer))
            .ConfigureHttpClient(c => c.BaseAddress = new Uri("https://files-tenant.example/"))
            .AddPolicyHandler((sp, _) => HttpPolicies.ThrottlingPolicy(sp.GetRequiredService<ILoggerFactory>().CreateLogger("EgnyteThrottlingPolicy")))
            .AddHttpMessageHandler<TenantEndpointHandler>().AddHttpMessageHandler<ExternalAuthHeaderHandler>();

        // Each singleton factory runs once, so every IFetchSharedClient or IGraphSharedClient
        // consumer keeps the first client instance resolved for the life of the container.
        services.AddSingleton<IFetchSharedClient>(s => s.GetRequiredService<IFetchClient>());
        services.AddSingleton<IGraphSharedClient>(s => s.GetRequiredService<IGraphClient>());

        // Unless App:ExtendedLogs equals "true", ignoring case, the filters are removed. A missing
        // key reads as null, so it counts as off.
        if (!bool.TrueString.Equals(configuration.GetSection("App:ExtendedLogs").Value, StringComparison.OrdinalIgnoreCase))
        {
            // This drops the HTTP client factory's builder filters, including its built-in request
            // logging. It only removes filters registered before this line, so later registrations
            // would survive.
            services.RemoveAll<IHttpMessageHandlerBuilderFilter>();
        }

        // Each hosted service resolves the interface singleton and casts it, so the running worker
        // is the instance injected elsewhere. IProfileService is registered further down, which
        // works because resolution only happens when the host starts.
        services.AddHostedService(s => s.GetRequiredService<IOAuthSettingsService>() as OAuthSettingsService);
        services.AddHostedService(s => s.GetRequiredService<ISyncIdentityService>() as SyncIdentityService);
        services.AddHostedService(s => s.GetRequiredService<IStoragesService>() as StoragesService);
        services.AddHostedService(s => s.GetRequiredService<IFetchHub>() as FetchHub);
        services.AddHostedService(s => s.GetRequiredService<IMailSaverService>() as MailSaverService);
        services.AddHostedService(s => s.GetRequiredService<IStorageSubscriptionService>() as StorageSubscriptionService);
        services.AddHostedService(s => s.GetRequiredService<IProfileService>() as ProfileService);

        // The two Lucene workers, one for folder indexes and one for message indexes, run as
        // separate hosted services.
        services.AddHostedService(s => s.GetRequiredService<ILuceneBackgroundWorker<FolderIndex>>() as LuceneBackgroundWorker<FolderIndex>);
        services.AddHostedService(s => s.GetRequiredService<ILuceneBackgroundWorker<MessageIndex>>() as LuceneBackgroundWorker<MessageIndex>);

        services.AddHostedService(s => s.GetRequiredService<IStorageWatcherService>() as StorageWatcherService);

        services.AddSingleton<IHubHandlers, HubHandlers>();

        // The concrete singleton is built with an explicit factory. The interface and the hosted
        // service then both resolve that one instance.
        services.AddSingleton<MessageAttachmentsTransferService>(provider => new MessageAttachmentsTransferService(provider
            .GetRequiredService<IOptions<AttachmentTransferOptions>>(), provider.GetRequiredService<ILogger<MessageAttachmentsTransferService>>()));
        services.AddSingleton<IMessageAttachmentsTransferService>(provider => provider.GetRequiredService<MessageAttachmentsTransferService>());
        services.AddHostedService(provider => provider.GetRequiredService<MessageAttachmentsTransferService>());

        services.AddSingleton<ILogDownloadService, LogDownloadService>();

        services.AddSingleton<IScanningService, ScanningService>();
        services.AddSingleton<IFileSystemHelper, FileSystemHelper>();
        services.AddSingleton<IAutoIndexingService, AutoIndexingService>();

        services.AddTransient<FolderIndexJob>();
        services.AddTransient<MessageIndexJob>();

        services.AddSingleton<IWriter<FolderIndex>, FolderWriter>();
        services.AddSingleton<IWriter<MessageIndex>, MessageWriter>();

        services.AddSingleton<IWriterAnalyzerContainer<MessageIndex>, MessageWriterAnalyzerContainer>();
        services.AddSingleton<IWriterAnalyzerContainer<FolderIndex>, FolderWriterAnalyzerContainer>();

        services.AddSingleton<ISearchAnalyzerContainer<MessageIndex>, MessageSearchAnalyzerContainer>();
        services.AddSingleton<ISearchAnalyzerContainer<FolderIndex>, FolderSearchAnalyzerContainer>();

        services.AddSingleton<IFolderIndexDirectoryContainer, FolderIndexDirectoryContainer>();
        services.AddSingleton<IMessageIndexDirectoryContainer, MessageIndexDirectoryContainer>();
        
        services.AddSingleton<ILuceneBackgroundWorker<FolderIndex>, LuceneBackgroundWorker<FolderIndex>>();
        services.AddSingleton<ILuceneBackgroundWorker<MessageIndex>, LuceneBackgroundWorker<MessageIndex>>();
        // Both workers are registered under ILuceneBackgroundWorker and IIndexManager.
        // IEnumerable<T> gets both in registration order, while a single resolve gets the last one
        // registered, the MessageIndex worker.
        services.AddSingleton<ILuceneBackgroundWorker>(s => s.GetRequiredService<ILuceneBackgroundWorker<FolderIndex>>());
        services.AddSingleton<ILuceneBackgroundWorker>(s => s.GetRequiredService<ILuceneBackgroundWorker<MessageIndex>>());
        services.AddSingleton<IIndexManager>(s => s.GetRequiredService<ILuceneBackgroundWorker<FolderIndex>>());
        services.AddSingleton<IIndexManager>(s => s.GetRequiredService<ILuceneBackgroundWorker<MessageIndex>>());

        services.AddSingleton<ISearcherFactory, SearcherFactory>();
        services.AddSingleton<IIndexCountsService, IndexCountsService>();

        //Message searchers
        services.AddSingleton<FolderSearcher>();
        // Each concrete searcher is a singleton, and the generic and specific interfaces below
        // point back to it, so all of them share one searcher and its state.
        services.AddSingleton<MessageSearcher>();

        services.AddSingleton<ISearcher<FolderIndex, FolderSearchResponseItem, FolderSearchQueryInput>>(s => s.GetRequiredService<FolderSearcher>());
        services.AddSingleton<ISearcher<MessageIndex, MessageSearchResponseItem, MessageSearchQueryInput>>(s => s.GetRequiredService<MessageSearcher>());
        services.AddSingleton<IFolderSearcher>(s => s.GetRequiredService<FolderSearcher>());
        services.AddSingleton<IMessageSearcher>(s => s.GetRequiredService<MessageSearcher>());

        services.AddSingleton<IMailService, MailService>();
        services.AddSingleton<IAttachmentSaverService, AttachmentSaverService>();
        services.AddSingleton<ICloudStorageProviderContext, CloudStorageProviderContext>();
        services.AddSingleton<IProfileService, ProfileService>();
        services.AddSingleton<ISignatureService, SignatureService>();

        services.AddTransient<IEntriesEnumeratorFactory, EntriesEnumeratorFactory>();

        // StorageType.FileSystem maps to a Windows-specific enumerator or a cross-platform one,
        // chosen when the container is built. The cloud storage types use fixed enumerators.
        if (OperatingSystem.IsWindows())
        {
            services.AddKeyedTransient<IEntriesEnumerator<BaseIndex>, WindowsFSEntriesEnumerator>(StorageType.FileSystem);
        }
        else
        {
            services.AddKeyedTransient<IEntriesEnumerator<BaseIndex>, CrossplatformFSEntriesEnumerator>(StorageType.FileSystem);
        }

        services.AddKeyedTransient<IEntriesEnumerator<BaseIndex>, AutodeskEntriesEnumerator>(StorageType.Autodesk);
        services.AddKeyedTransient<IEntriesEnumerator<BaseIndex>, SharePointEntriesEnumerator>(StorageType.SharePoint);
        services.AddKeyedTransient<IEntriesEnumerator<BaseIndex>, OneDriveForBusinessEntriesEnumerator>(StorageType.OneDriveForBusiness);
        services.AddKeyedTransient<IEntriesEnumerator<BaseIndex>, EgnyteEntriesEnumerator>(StorageType.Egnyte);

        // Resolving IEnumerable<IRoutingStrategy> yields all six strategies in the order
        // registered here. A single IRoutingStrategy resolve returns EmailAddressMatchStrategy.
        services.AddSingleton<IRoutingStrategy, AdvancedStrategy>();
        services.AddSingleton<IRoutingStrategy, BracketsContentStrategy>();
        services.AddSingleton<IRoutingStrategy, FolderNameStrategy>();
        services.AddSingleton<IRoutingStrategy, ConversationRoutingStrategy>();
        services.AddSingleton<IRoutingStrategy, BasicWordMatchStrategy>();
        services.AddSingleton<IRoutingStrategy, EmailAddressMatchStrategy>();

        services.AddSingleton<IStorageWatcherService, StorageWatcherService>();
        services.AddSingleton<IProcessingMessagesCacheService, ProcessingMessagesCacheService>();

        services.AddSingleton<IFileParserFactory<MessageIndex>, FileParserFactory>();
        // Parsers are keyed by extension including the leading dot. Key matching uses string
        // equality, so a lookup with ".EML" finds nothing unless the caller lowercases it.
        services.AddKeyedSingleton<IFileParser<MessageIndex>, EmlMessageParser>(".eml");
        services.AddKeyedSingleton<IFileParser<MessageIndex>, MsgMessageParser>(".msg");

        services.AddSingleton<IUIRefresherService, UIRefresherService>();
        services.AddSingleton<ISyncEventsService, SyncEventsService>();
        // The concrete singleton is also the hosted service, so code that injects HeartbeatWorker
        // talks to the running instance.
        services.AddSingleton<HeartbeatWorker>();
        services.AddHostedService(x => x.GetRequiredService<HeartbeatWorker>());

        services.AddQuartz(q =>
        {
            q.UseSimpleTypeLoader();
            // With the in-memory store, schedules and job state live only in this process and are
            // rebuilt from the definitions below on each start.
            q.UseInMemoryStore();

            // StartAt is computed when this configuration runs, so the first cleanup fires one
            // full interval after startup, not immediately. With an interval of 24 it would first
            // run 24 hours after start, then every 24 hours. A missed firing is skipped until the
            // next scheduled time.
            q.ScheduleJob<SyncMessageEventsRetentionCleanupJob>(trigger => trigger
                    .WithIdentity("SyncMessageEventsRetentionCleanupJob.Trigger", ApplicationConstants.SyncMessageEventsRetentionGroup)
                    .StartAt(DateTimeOffset.UtcNow.AddHours(ApplicationConstants.SyncMessageEventsRetentionHoursInterval))
                    .WithSimpleSchedule(s => s
                        .WithIntervalInHours(ApplicationConstants.SyncMessageEventsRetentionHoursInterval)
                        .RepeatForever()
                        .WithMisfireHandlingInstructionNextWithExistingCount()),
                job => job.WithIdentity("SyncMessageEventsRetentionCleanupJob", ApplicationConstants.SyncMessageEventsRetentionGroup));

            q.ScheduleJob<FileSystemWatcherRecoveryJob>(trigger => trigger
                    .WithIdentity("FileSystemWatcherRecoveryJob.Trigger", ApplicationConstants.FileSystemWatcherRecoveryJobGroup)
                    .StartAt(DateTimeOffset.UtcNow.AddMinutes(ApplicationConstants.FileSystemWatcherRecoveryMinutesInterval))
                    .WithSimpleSchedule(s => s
                        .WithIntervalInMinutes(ApplicationConstants.FileSystemWatcherRecoveryMinutesInterval)
                        .RepeatForever()
                        .WithMisfireHandlingInstructionNextWithExistingCount()),
                job => job.WithIdentity("FileSystemWatcherRecoveryJob", ApplicationConstants.FileSystemWatcherRecoveryJobGroup));
        });

        // Starts and stops the Quartz scheduler with the host, so the jobs above only fire while
        // the host is running.
        services.AddQuartzHostedService();

        return services;
    }

    /// <summary>
    /// Searchers here are bound straight to IFolderSearcher and IMessageSearcher, not through
    /// concrete singletons. The ISearcher&lt;...&gt; interfaces and IWriter&lt;MessageIndex&gt;
    /// that AddServerSideServices provides cannot be resolved from this set.
    /// </summary>
    public static IServiceCollection AddTestServices(this IServiceCollection services)
    {
        services.AddSingleton<IFolderSearcher, FolderSearcher>();
        services.AddSingleton<IMessageSearcher, MessageSearcher>();

        services.AddSingleton<ISearcherFactory, SearcherFactory>();

        services.AddSingleton<IWriter<FolderIndex>, FolderWriter>();

        services.AddSingleton<IWriterAnalyzerContainer<MessageIndex>, MessageWriterAnalyzerContainer>();
        services.AddSingleton<IWriterAnalyzerContainer<FolderIndex>, FolderWriterAnalyzerContainer>();

        services.AddSingleton<ISearchAnalyzerContainer<MessageIndex>, MessageSearchAnalyzerContainer>();
        services.AddSingleton<ISearchAnalyzerContainer<FolderIndex>, FolderSearchAnalyzerContainer>();

        services.AddLogging(l =>
        {
            l.ClearProviders();
            l.AddSerilog();
        });

        return services;
    }
}
