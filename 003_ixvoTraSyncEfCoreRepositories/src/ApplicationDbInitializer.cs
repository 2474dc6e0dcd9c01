using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Hosting;

namespace ixvoTra.Sync.EfCore;

/// <summary>
/// Creates the database file and its tables when they do not exist yet; the project has no
/// migrations, so this is the only place the schema is made.
/// </summary>
internal class ApplicationDbInitializer : IHostedService
{
    private readonly IDbContextFactory<ApplicationDbContext> _applicationDbContextFactory;

    public ApplicationDbInitializer(IDbContextFactory<ApplicationDbContext> applicationDbContextFactory)
    {
        _applicationDbContextFactory = applicationDbContextFactory;
    }

    public async Task StartAsync(CancellationToken cancellationToken)
    {
        await using var applicationDbContext = await _applicationDbContextFactory.CreateDbContextAsync(cancellationToken);
        await applicationDbContext.Database.EnsureCreatedAsync(cancellationToken);
    }

    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}
