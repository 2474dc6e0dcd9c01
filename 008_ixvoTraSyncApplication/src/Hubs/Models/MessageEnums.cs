/*
 * Enums for message actions and reply types; only Create carries a display description.
 */
using System.ComponentModel;

namespace ixvoTra.Sync.Application.Hubs.Models;

public enum MessageAction
{
    [Description("Save Message")]
    Create = 1,
    Print = 2
}

public enum RespondType
{
    /// <summary>
    /// None is zero, so a default RespondType means no reply.
    /// </summary>
    None = 0,
    Reply = 1,
    ReplyAll = 2,
    Forward = 3
}
