/*
 * Wraps a JSON "items" collection, which stays null when the payload omits it.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace ixvoTra.Sync.Domain.HttpClients.Models;

public class ListResultDto<T>
{
    [JsonPropertyName("items")]
    public ICollection<T>? Items { get; set; }
}
