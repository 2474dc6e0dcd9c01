namespace ixvoTra.Sync.Application.HttpClients.Models;

/// <summary>
/// The user's options as the backend returns them. A block that is not configured is null.
/// </summary>
public class UserOptionsDto
{
    public UserOptionDto<SyncMessageEventsRetentionOption>? SyncMessageEventsRetention { get; set; }
}

/// <summary>
/// One user option; Option is null until it is set on the backend.
/// </summary>
public class UserOptionDto<TOption>
{
    public TOption? Option { get; set; }
}

/// <summary>
/// How many months sync message events are kept; zero turns the cleanup off.
/// </summary>
public class SyncMessageEventsRetentionOption
{
    public int RetentionPeriodInMonths { get; set; }
}
