using ixvoTra.Sync.Domain.SyncEvents;
using Microsoft.EntityFrameworkCore;

namespace ixvoTra.Sync.EfCore;

/// <summary>
/// The SQLite store of recorded sync events; the set's name is the table name the repository's raw
/// SQL reads (MessageEvents).
/// </summary>
public class ApplicationDbContext : DbContext
{
    public ApplicationDbContext(DbContextOptions<ApplicationDbContext> options) : base(options)
    {
    }

    public DbSet<SyncMessageEvent> MessageEvents { get; set; }
}
