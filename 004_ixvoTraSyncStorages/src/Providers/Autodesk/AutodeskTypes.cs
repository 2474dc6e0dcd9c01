/*
 * Enumerations for Autodesk project statuses and item levels; the status enum is written to JSON
 * by member name.
 */
using System.Text.Json.Serialization;

namespace ixvoTra.Sync.Storages.Providers.Autodesk;

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum AutodeskProjectStatus
{
    Active = 1,
    Pending = 2,
    Archived = 3,
    Suspended = 4
}

public enum AutodeskItemType
{
    Hubs = 1,
    Projects = 2,
    Folders = 3,
    Items = 4,
    Versions = 5
}
