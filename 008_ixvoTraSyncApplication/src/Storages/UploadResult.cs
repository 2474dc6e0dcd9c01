/*
 * Pairs an upload status with an optional value. IsSuccess needs both a Success status and a
 * non-null value, which lets callers use Value without a null check after testing it.
 */
using System.Diagnostics.CodeAnalysis;

namespace ixvoTra.Sync.Application.Storages;

public partial class UploadResult<T>
{
    public UploadResult(UploadResultStatus status) : this(default!, status)
    {
    }

    public UploadResult() : this(default!, UploadResultStatus.Success)
    {
    }

    public UploadResult(T value, UploadResultStatus status)
    {
        Value = value;
        Status = status;
    }

    public T? Value { get; set; }

    public UploadResultStatus Status { get; set; }

    [MemberNotNullWhen(returnValue: true, nameof(Value))]
    public bool IsSuccess => Status is UploadResultStatus.Success && Value is not null;
}
