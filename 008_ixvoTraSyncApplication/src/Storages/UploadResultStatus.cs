/*
 * Upload outcome with display descriptions; forbidden errors are kept apart from other errors; no
 * member is zero.
 */
using System.ComponentModel;

namespace ixvoTra.Sync.Application.Storages;

public enum UploadResultStatus
{
    [Description("Success")]
    Success = 1,

    [Description("Error")]
    Error = 2,

    [Description("Error Forbidden")]
    ErrorForbidden = 3,
}
