using ixvoTra.Sync.Domain.SyncEvents;
using ixvoTra.Sync.EfCore.Repositories;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace ixvoTra.Sync.EfCore;

public static class ServiceCollectionExtensions
{
    /// <summary>
    /// Registers the SQLite context factory on the given file and the event repository. The schema
    /// is created by a hosted service; hosted services start in registration order, so call this
    /// before registering any hosted service that uses the repository.
    /// </summary>
    public static IServiceCollection AddEfCore(this IServiceCollection services, string dbFilePath)
    {
        services.AddDbContextFactory<ApplicationDbContext>(o => o.UseSqlite($"Data Source={dbFilePath}"));
        services.AddSingleton<ISyncMessageEventRepository, SyncMessageEventRepository>();
        services.AddHostedService<ApplicationDbInitializer>();

        return services;
    }
}
