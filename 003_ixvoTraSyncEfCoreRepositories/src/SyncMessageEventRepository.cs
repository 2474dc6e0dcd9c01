/*
 * Reads, counts, purges and writes sync message events through EF Core, opening a fresh context
 * from the factory in each public method and disposing it before returning. Listing queries pass
 * through one shared filter builder, which turns text filters into escaped LIKE patterns, and are
 * then sorted newest first. The paged variant adds a snapshot bound and a (CreateAt, Id) keyset
 * cursor. Statistics run separate count queries for the current day, Monday-based week and month
 * plus a per-month average, and old events are deleted in timestamp batches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ixvoTra.Sync.Domain.SyncEvents;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.Extensions.Logging;

namespace ixvoTra.Sync.EfCore.Repositories;

public class SyncMessageEventRepository : ISyncMessageEventRepository
{
    /// <summary>
    /// Only the factory is held, not a context, so each call gets its own short-lived context and
    /// calls never share change tracking.
    /// </summary>
    private readonly IDbContextFactory<ApplicationDbContext> _applicationDbContextFactory;
    private readonly ILogger<SyncMessageEventRepository> _logger;

    public SyncMessageEventRepository(IDbContextFactory<ApplicationDbContext> applicationDbContextFactory,
        ILogger<SyncMessageEventRepository> logger)
    {
        _applicationDbContextFactory = applicationDbContextFactory;
        _logger = logger;
    }

    public async Task<IReadOnlyList<SyncMessageEvent>> GetPageAsync(GetRecentEventsPageDto dto,
        CancellationToken cancellationToken = default)
    {
        // A cursor is a (time, id) pair: both present means continue after that row, both absent
        // means first page, and a half cursor is rejected.
        if (dto.BeforeTime.HasValue != dto.BeforeId.HasValue)
        {
            throw new ArgumentException("Both cursor fields must be provided together.", nameof(dto));
        }

        await using var db = await _applicationDbContextFactory.CreateDbContextAsync(cancellationToken);

        // ✅ 基线查询：仅过滤快照
        IQueryable<SyncMessageEvent> baseQuery;
        if (!dto.BeforeTime.HasValue)
        {
            baseQuery = db.MessageEvents.Where(x => x.CreateAt <= dto.SnapshotTime);
        }
        else
        {
            // ✅ 将游标过滤翻译为 SQL
            baseQuery = db.MessageEvents.FromSqlInterpolated($"""
                SELECT * FROM MessageEvents
                WHERE CreateAt <= {dto.SnapshotTime}
                  AND (CreateAt < {dto.BeforeTime.Value}
                    OR (CreateAt = {dto.BeforeTime.Value} AND Id < {dto.BeforeId.Value}))
                """);
        }

        // ✅ 仅排序，不重复过滤快照
        var orderedQuery = ApplyFilters(baseQuery.AsNoTracking(), dto)
            .OrderByDescending(x => x.CreateAt)
            .ThenByDescending(x => x.Id);

        // ✅ 取 N+1 条用于 hasMore 判断
        return await orderedQuery.Take(51).ToListAsync(cancellationToken);
    }

    public async Task<IReadOnlyList<SyncMessageEvent>> GetAllAsync(GetRecentEventsDto dto,
        CancellationToken cancellationToken = default)
    {
        await using var applicationDbContext = await _applicationDbContextFactory.CreateDbContextAsync(cancellationToken);
        // Unlike GetPageAsync, this has no row limit and no snapshot bound, and ties on CreateAt
        // have no defined order.
        return await ApplyFilters(applicationDbContext.Set<SyncMessageEvent>().AsNoTracking(), dto)
            .OrderByDescending(x => x.CreateAt)
            .ToListAsync(cancellationToken);
    }

    private static IQueryable<SyncMessageEvent> ApplyFilters(IQueryable<SyncMessageEvent> query, GetRecentEventsDto dto)
    {
        // A null pattern switches the matching WhereIf off, so an empty Path or Subject means no
        // text filter.
        string? pathPattern = ToContainsPattern(dto.Path);
        string? subjectPattern = ToContainsPattern(dto.Subject);
        return query.Where(x => dto.UserIds.Contains(x.UserId))
            .WhereIf(pathPattern != null, x => x.Destination != null &&
                                              EF.Functions.Like(x.Destination!, pathPattern, "\\"))
            .WhereIf(subjectPattern != null, x => EF.Functions.Like(x.MessageSubject!, subjectPattern, "\\"))
            .WhereIf(dto.EventStatus.HasValue, e => e.Status == dto.EventStatus)
            .WhereDateBetween(dto.EventTime, x => x.CreateAt)
            .Where(x => !string.IsNullOrEmpty(x.Destination));
    }

    private static string? ToContainsPattern(string? value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return null;
        }

        // Backslash is escaped first so the backslashes added for % and _ are not doubled; "50%_a"
        // becomes "%50\%\_a%", matched with "\" as the escape character.
        string escaped = value.Replace(@"\", @"\\").Replace("%", @"\%").Replace("_", @"\_");
        return $"%{escaped}%";
    }

    public async Task<StatisticEventDto> GetStatisticAsync(IReadOnlyList<Guid> userIds, DateTime today,
        CancellationToken cancellationToken = default)
    {
        await using var applicationDbContext = await _applicationDbContextFactory.CreateDbContextAsync(cancellationToken);

        var monthFrom = new DateTime(today.Year, today.Month, 1, 0, 0, 0);
        var weekRange = GetCurrentWeek(today.Date);

        var query = applicationDbContext.Set<SyncMessageEvent>()
            .AsNoTracking()
            .Where(x => userIds.Contains(x.UserId));

        // Each period is a half-open range [start, end) counted in its own query over the same
        // user filter.
        var todayCount = await query
            .Where(x => x.CreateAt >= today.Date)
            .Where(x => x.CreateAt < today.Date.AddDays(1))
            .CountAsync(cancellationToken);

        var monthCount = await query
            .Where(x => x.CreateAt >= monthFrom)
            .Where(x => x.CreateAt < monthFrom.AddMonths(1))
            .CountAsync(cancellationToken);

        var weekCount = await query
            .Where(x => x.CreateAt >= weekRange.Item1)
            .Where(x => x.CreateAt < weekRange.Item2)
            .CountAsync(cancellationToken);

        // Counts are grouped over all of the users' events by calendar month, so only months that
        // have at least one event enter the average; with no events at all the average is 0.
        var list = await query.GroupBy(x => new { x.CreateAt.Year, x.CreateAt.Month })
            .Select(g => g.Count()).ToListAsync(cancellationToken);

        // Rounded half away from zero, so an average of 2.5 becomes 3.
        var average = list.Count == 0 ? 0 : Convert.ToInt32(Math.Round(list.Average(), MidpointRounding.AwayFromZero));

        return new StatisticEventDto
        {
            TodayCount = todayCount,
            MonthCount = monthCount,
            WeekCount = weekCount,
            AveragePerMonth = average
        };
    }

    private (DateTime, DateTime) GetCurrentWeek(DateTime time)
    {
        // DayOfWeek 0=Sunday,1=Monday...6=Saturday
        int offset = ((int)time.DayOfWeek - (int)DayOfWeek.Monday + 7) % 7;

        var monday = time.AddDays(-offset);
        // The end is one tick before the next Monday.
        var sunday = monday.AddDays(7).AddTicks(-1);

        return (monday, sunday);
    }

    public async Task<int> DeleteOlderThanAsync(DateTime cutoffDate, CancellationToken cancellationToken = default)
    {
        await using var applicationDbContext = await _applicationDbContextFactory.CreateDbContextAsync(cancellationToken);

        int totalDeleted = 0;
        const int batchSize = 10000;
        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // The batch boundary is the latest CreateAt among the oldest 10000 rows before the
            // cutoff; it is null once no such rows remain, which ends the loop.
            var batchCutoffDate = await applicationDbContext.MessageEvents.Where(x => x.CreateAt < cutoffDate)
                .OrderBy(x => x.CreateAt).Select(x => (DateTime?)x.CreateAt).Take(batchSize)
                .MaxAsync(cancellationToken);
            if (!batchCutoffDate.HasValue)
            {
                break;
            }

            // Deleting everything up to the boundary timestamp can remove more than 10000 rows
            // when several rows share that timestamp. ExecuteDeleteAsync runs in the database
            // without loading or tracking entities.
            int deletedCount = await applicationDbContext.MessageEvents
                .Where(x => x.CreateAt < cutoffDate)
                .Where(x => x.CreateAt <= batchCutoffDate.Value)
                .ExecuteDeleteAsync(cancellationToken);
            totalDeleted += deletedCount;
        }

        return totalDeleted;
    }

    public async Task InsertAsync(SyncMessageEvent syncEvent, CancellationToken cancellationToken = default)
    {
        await using var applicationDbContext = await _applicationDbContextFactory.CreateDbContextAsync(cancellationToken);
        applicationDbContext.Set<SyncMessageEvent>().Add(syncEvent);
        await applicationDbContext.SaveChangesAsync(cancellationToken);
    }

    public async Task UpdateAsync(SyncMessageEvent syncEvent, CancellationToken cancellationToken = default)
    {
        await using var applicationDbContext = await _applicationDbContextFactory.CreateDbContextAsync(cancellationToken);
        // Update attaches the detached entity so SaveChangesAsync writes its current values in a
        // fresh context.
        applicationDbContext.Set<SyncMessageEvent>().Update(syncEvent);
        await applicationDbContext.SaveChangesAsync(cancellationToken);
    }

    public async Task DeleteAsync(Guid id, CancellationToken cancellationToken = default)
    {
        await using var applicationDbContext = await _applicationDbContextFactory.CreateDbContextAsync(cancellationToken);
        var dbSet = applicationDbContext.Set<SyncMessageEvent>();
        // The entity is loaded first so Remove can track it; a missing id is logged as a warning
        // and nothing is thrown.
        var entity = await dbSet.FirstOrDefaultAsync(e => e.Id == id, cancellationToken);
        if (entity != null)
        {
            dbSet.Remove(entity);
            await applicationDbContext.SaveChangesAsync(cancellationToken);
        }
        else
        {
            _logger.LogWarning("[{SyncMessageEventName}] Entity with id {Guid} was not found.",
                nameof(SyncMessageEvent), id);
        }
    }
}
