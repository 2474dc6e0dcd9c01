/*
 * An IOException whose message and ErrorCode both hold the same error code string.
 */
namespace ixvoTra.Sync.Application.Attachments;

public sealed class AttachmentTransferException : IOException
{
    public AttachmentTransferException(string errorCode)
        : base(errorCode)
    {
        ErrorCode = errorCode;
    }

    public string ErrorCode { get; }
}
