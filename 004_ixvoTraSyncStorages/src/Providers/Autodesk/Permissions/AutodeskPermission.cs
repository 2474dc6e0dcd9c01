/*
 * Maps one Autodesk permission entry from JSON: who the subject is, its status and type, and the
 * actions it grants directly and through inheritance.
 */
using System.Text.Json.Serialization;

namespace ixvoTra.Sync.Storages.Providers.Autodesk.Permissions;

public class AutodeskPermission
{
    [JsonPropertyName("autodeskId")]
    public string? AutodeskId { get; set; }

    [JsonPropertyName("email")]
    public string? Email { get; set; }

    /// <summary>
    /// SubjectId is not nullable, so a missing subjectId deserializes as Guid.Empty.
    /// </summary>
    [JsonPropertyName("subjectId")]
    public Guid SubjectId { get; set; }

    [JsonPropertyName("subjectStatus")]
    public AutodeskSubjectStatus SubjectStatus { get; set; }

    [JsonPropertyName("subjectType")]
    public AutodeskSubjectType SubjectType { get; set; }

    [JsonPropertyName("actions")]
    public List<AutodeskPermissionAction> Actions { get; set; } = [];

    [JsonPropertyName("inheritActions")]
    public List<AutodeskPermissionAction> InheritActions { get; set; } = [];
}
