/*
 * One page of results: the value items plus @odata.nextLink, which stays null when absent.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace ixvoTra.Sync.Shared.Graph;

public class GraphResponse<T>
{
    [JsonPropertyName("value")]
    public IEnumerable<T> Value { get; set; }

    [JsonPropertyName("@odata.nextLink")]
    public string NextLink { get; set; }
}
