/*
 * Enumerations for Autodesk permission actions, subject types, subject statuses and user types.
 * Each one is converted by JsonStringEnumConverter, so serialized payloads carry the upper-case
 * member names instead of their numbers.
 */
using System.Text.Json.Serialization;

namespace ixvoTra.Sync.Storages.Providers.Autodesk.Permissions;

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum AutodeskPermissionAction
{
    PUBLISH = 1,

    VIEW = 2,

    DOWNLOAD = 3,

    COLLABORATE = 4,

    PUBLISH_MARKUP = 5,

    EDIT = 6,

    CONTROL = 7
}

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum AutodeskSubjectType
{
    USER = 1,
    COMPANY = 2,
    ROLE = 3
}

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum AutodeskSubjectStatus
{
    ACTIVE = 1,
    INACTIVE = 2,
    PENDING = 3,
    DISABLED = 4
}

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum AutodeskUserType
{
    PROJECT_ADMIN = 1,
    PROJECT_MEMBER = 2
}
