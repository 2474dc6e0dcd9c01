/*
 * Generic result carrying an optional value and an optional error list.
 */
using System.Collections.Generic;

namespace ixvoTra.Sync.Domain.HttpClients.Models;

public class ResultDto<T>
{
    public ResultDto()
    {
    }

    public ResultDto(T? value)
    {
        Value = value;
    }

    public List<string>? Errors { get; set; }
    public T? Value { get; set; }
    /// <summary>
    /// Success means no errors, so a null list and an empty list both count as success.
    /// </summary>
    public bool IsSuccess => Errors is null || Errors.Count == 0;
}
