/*
 * JSON-mapped rule that ties a creator user and a storage to a rule type, a match type and an
 * optional template, with subfolder settings and lists of folder keywords and excluded email
 * addresses.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace ixvoTra.Sync.Domain.HttpClients.Models;

public class PathRuleDto
{
    [JsonPropertyName("creatorUserId")] public Guid CreatorUserId { get; set; }
    [JsonPropertyName("isCompany")] public bool IsCompany { get; set; }
    [JsonPropertyName("storageId")] public Guid StorageId { get; set; }
    [JsonPropertyName("type")] public PathRuleUserOptionType Type { get; set; }
    [JsonPropertyName("matchType")] public RuleMatchOptionType MatchType { get; set; }
    [JsonPropertyName("template")] public string? Template { get; set; }
    [JsonPropertyName("isSubFolders")] public bool IsSubfolders { get; set; }
    [JsonPropertyName("subfoldersPath")] public string? SubfoldersPath { get; set; }
    /// <summary>
    /// Both lists start empty, so callers can enumerate them without a null check when the JSON
    /// omits these keys.
    /// </summary>
    [JsonPropertyName("storageFolderKeywords")] public List<string> StorageFolderKeywords { get; set; } = [];
    [JsonPropertyName("excludedEmailAddresses")] public List<string> ExcludedEmailAddresses { get; set; } = [];
}
