/*
 * Requests statistics for a set of users relative to a given day.
 */
using System;
using System.Collections.Generic;

namespace ixvoTra.Sync.Domain.SyncEvents;

public class GetStatisticEventsDto
{
    public IReadOnlyList<Guid> UserIds { get; set; } = [];
    public DateTime Today { get; set; }
}
