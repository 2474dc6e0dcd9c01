/*
 * Bundles a batch of saved messages with the path rules, storage access tokens and license
 * features that go with them, each list defaulting to empty under its JSON name.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace ixvoTra.Sync.Domain.HttpClients.Models;

public class SavedMessageAggregateDto
{
    [JsonPropertyName("savedMessages")]
    public List<SaveMessageDto> SavedMessages { get; set; } = [];

    [JsonPropertyName("rules")]
    public List<PathRuleDto> Rules { get; set; } = [];

    [JsonPropertyName("accessTokens")]
    public List<StorageAccessTokenDto> AccessTokens { get; set; } = [];

    [JsonPropertyName("features")]
    public IReadOnlyList<LicenseFeature> Features { get; set; } = [];
}
