/*
 * Tests the SQLite-backed sync message event repository on its own database file for each test,
 * since xUnit creates a new class instance per test. The provider is built with AddEfCore, and its
 * hosted services are started by hand as a host would start them. Disposing it and clearing the
 * SQLite pools lets the folder be deleted afterwards. Add inserts an event with defaults for this
 * test's user, so each test names only the fields it cares about and adds other users' rows to
 * check they are filtered out.
 */
using ixvoTra.Sync.Domain.HttpClients.Models;
using ixvoTra.Sync.Domain.SyncEvents;
using ixvoTra.Sync.EfCore;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Xunit;

namespace ixvoTra.Sync.Tests.EfCore;

public class SyncMessageEventRepositoryTests : IAsyncLifetime
{
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "ixvotra-efcore-" + Guid.NewGuid().ToString("N"));
    private readonly Guid _user = Guid.NewGuid();
    private ServiceProvider _provider = null!;
    private ISyncMessageEventRepository _repository = null!;

    // Joined as AddServerSideServices does: AddEfCore on a db file, then the host starts the hosted
    // services, which creates the schema.
    public async Task InitializeAsync()
    {
        Directory.CreateDirectory(_folder);
        _provider = new ServiceCollection().AddLogging().AddEfCore(Path.Combine(_folder, "ixvotra.db")).BuildServiceProvider();
        foreach (var hosted in _provider.GetServices<IHostedService>())
        {
            await hosted.StartAsync(CancellationToken.None);
        }

        _repository = _provider.GetRequiredService<ISyncMessageEventRepository>();
    }

    public async Task DisposeAsync()
    {
        await _provider.DisposeAsync();
        // ClearAllPools closes pooled connections that would otherwise still hold the database
        // file when the folder is deleted.
        SqliteConnection.ClearAllPools();
        Directory.Delete(_folder, true);
    }

    private async Task<SyncMessageEvent> Add(DateTime createAt, string subject = "s", string? destination = @"C:\Mail",
        SyncEventStatus status = SyncEventStatus.Success, Guid? user = null)
    {
        var e = new SyncMessageEvent(Guid.NewGuid(), user ?? _user, Guid.NewGuid(), status, "m", subject, TypeUploader.Manual)
        {
            Destination = destination,
            CreateAt = createAt
        };
        await _repository.InsertAsync(e);
        return e;
    }

    [Fact]
    public async Task PagesContinueAtTheCursorWithoutGapsOrRepeats()
    {
        var start = new DateTime(2025, 6, 1, 8, 0, 0);
        var added = new List<Guid>();
        // Pairs share a timestamp, so the cursor row and the next page's first row tie on CreateAt.
        for (int i = 0; i < 53; i++)
        {
            // i / 2 is integer division: i = 0 and 1 share minute 0, 2 and 3 share minute 1, and
            // so on up to i = 52, alone at minute 26.
            added.Add((await Add(start.AddMinutes(i / 2))).Id);
        }

        var dto = new GetRecentEventsPageDto { UserIds = [_user], SnapshotTime = start.AddDays(1) };
        var first = await _repository.GetPageAsync(dto);
        // Of 53 rows the first page returns 51: the 50 the test keeps plus one beyond them.
        Assert.Equal(51, first.Count);

        // first[49] is the last kept row. Its CreateAt and Id together form the cursor, because
        // its CreateAt alone ties with its pair's.
        var last = first[49];
        var second = await _repository.GetPageAsync(new GetRecentEventsPageDto
        {
            UserIds = [_user], SnapshotTime = dto.SnapshotTime, BeforeTime = last.CreateAt, BeforeId = last.Id
        });

        var all = first.Take(50).Concat(second).ToList();
        // 53 − 50 = 3 rows follow the cursor. Together the two pages must hold every one of the 53
        // ids exactly once.
        Assert.Equal(3, second.Count);
        Assert.Equal(added.OrderBy(x => x), all.Select(x => x.Id).OrderBy(x => x));
        // Both pages together must come back in descending CreateAt order.
        Assert.Equal(all.OrderByDescending(x => x.CreateAt).Select(x => x.CreateAt), all.Select(x => x.CreateAt));

        // A BeforeTime given without a BeforeId is rejected with ArgumentException.
        await Assert.ThrowsAsync<ArgumentException>(() => _repository.GetPageAsync(new GetRecentEventsPageDto
        {
            UserIds = [_user], SnapshotTime = dto.SnapshotTime, BeforeTime = last.CreateAt
        }));
    }

    [Theory]
    [InlineData(null, null, null, null, null, "Hello,Invoice 100%")]
    [InlineData("a_b", null, null, null, null, "Invoice 100%")]
    [InlineData(null, "100%", null, null, null, "Invoice 100%")]
    [InlineData(null, null, SyncEventStatus.Failure, null, null, "Hello")]
    [InlineData(null, null, null, "2025-06-11", "2025-06-13", "Hello")]
    public async Task FiltersSelectTheUsersMatchingEvents(string? path, string? subject, SyncEventStatus? status,
        string? from, string? to, string expected)
    {
        // The row with an empty destination never appears in the expected results, not even with
        // no filters set, and the other user's row is always excluded.
        await Add(new DateTime(2025, 6, 10), "Invoice 100%", @"C:\Mail\a_b");
        await Add(new DateTime(2025, 6, 12), "Hello", @"C:\Mail\axb", SyncEventStatus.Failure);
        await Add(new DateTime(2025, 6, 12), "Invoice 1000", "");
        await Add(new DateTime(2025, 6, 12), "Invoice 100%", @"C:\Mail\a_b", user: Guid.NewGuid());

        var result = await _repository.GetAllAsync(new GetRecentEventsDto
        {
            UserIds = [_user], Path = path, Subject = subject, EventStatus = status,
            EventTime = from == null ? null : [DateTime.Parse(from), DateTime.Parse(to!)]
        });

        Assert.Equal(expected, string.Join(",", result.Select(x => x.MessageSubject).Order()));
    }

    [Fact]
    public async Task StatisticsCountTodayWeekMonthAndMonthlyAverage()
    {
        var today = new DateTime(2025, 6, 18, 15, 0, 0); // a Wednesday
        await Add(new DateTime(2025, 6, 18, 9, 0, 0));
        await Add(new DateTime(2025, 6, 18, 10, 0, 0));
        await Add(new DateTime(2025, 6, 16, 0, 0, 0)); // the week's first instant
        await Add(new DateTime(2025, 6, 1, 0, 0, 0)); // the month's first instant
        await Add(new DateTime(2025, 5, 10, 12, 0, 0)); // months of 4 and 1 average 2.5
        await Add(new DateTime(2025, 6, 18, 11, 0, 0), user: Guid.NewGuid());

        var stats = await _repository.GetStatisticAsync([_user], today);

        // Today counts 2 rows. The week, from its Monday at midnight, adds one for 3, and the
        // month adds its first instant for 4. The other user's row counts nowhere, and the average
        // of 2.5 comes back as 3.
        Assert.Equal((2, 3, 4, 3), (stats.TodayCount, stats.WeekCount, stats.MonthCount, stats.AveragePerMonth));
    }

    [Fact]
    public async Task DeleteOlderThanRemovesOnlyExpiredEvents()
    {
        var cutoff = new DateTime(2025, 6, 1);
        await Add(cutoff.AddDays(-40));
        await Add(cutoff.AddSeconds(-1));
        var kept = await Add(cutoff);

        // The cutoff is exclusive: the row one second before it is deleted, the row exactly at it
        // stays, and the returned count is the two rows removed.
        Assert.Equal(2, await _repository.DeleteOlderThanAsync(cutoff));

        var left = await _repository.GetAllAsync(new GetRecentEventsDto { UserIds = [_user] });
        Assert.Equal([kept.Id], left.Select(x => x.Id));
    }
}
