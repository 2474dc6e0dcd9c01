// State of the back-end stand-in (see Program.cs): users and the sign-in client from its settings
// file, and in memory the tokens it issued, the storages the programs created, the save queues,
// the connected programs and what they sent.
using System.Security.Cryptography;
using System.Text.Json.Serialization;
using ixvoTra.Sync.Domain.HttpClients.Models;

namespace ixvoTra.Sync.Stubs.BackEnd;

/// <summary>
/// The "StandIn" section of the stand-in's appsettings.json.
/// </summary>
public class StandInSettings
{
    public int TokenLifetimeSeconds { get; set; } = 3600;

    public StandInClient Client { get; set; } = new();

    public List<StandInUser> Users { get; set; } = [];
}

/// <summary>
/// The one OAuth client the sign-in server knows: the program's ManagerOAuth settings.
/// </summary>
public class StandInClient
{
    public string ClientId { get; set; } = "";

    public string ClientSecret { get; set; } = "";

    public string RedirectUri { get; set; } = "";
}

public class StandInUser
{
    public Guid Id { get; set; }

    public string Email { get; set; } = "";

    public Permissions Permissions { get; set; } = new();

    /// <summary>
    /// The user's sync-event retention option; null when the user has not set it.
    /// </summary>
    public int? RetentionPeriodInMonths { get; set; }

    public List<PathRuleDto> Rules { get; set; } = [];

    /// <summary>
    /// Tokens of the user's linked accounts, keyed by AccountIntegrationType name.
    /// </summary>
    public Dictionary<string, string> IntegrationTokens { get; set; } = [];
}

/// <summary>
/// The token endpoint's answer, in the names TokenResponse reads.
/// </summary>
public record TokenAnswer(
    [property: JsonPropertyName("access_token")] string AccessToken,
    [property: JsonPropertyName("refresh_token")] string RefreshToken,
    [property: JsonPropertyName("expires_in")] int ExpiresIn,
    [property: JsonPropertyName("token_type")] string TokenType);

public record StandInEvent(DateTimeOffset Time, string Kind, Guid? UserId, Guid? InstanceId, object? Data);

public record ConnectedProgram(string ConnectionId, Guid UserId, Guid InstanceId);

public record AuthorizationCode(Guid UserId, string RedirectUri, DateTimeOffset Expires);

/// <summary>
/// Every member is used under a lock on the instance.
/// </summary>
public class StandInState(StandInSettings settings)
{
    public StandInSettings Settings { get; } = settings;

    public Dictionary<string, (Guid UserId, DateTimeOffset Expires)> AccessTokens { get; } = [];

    public Dictionary<string, Guid> RefreshTokens { get; } = [];

    public Dictionary<string, AuthorizationCode> Codes { get; } = [];

    public Dictionary<Guid, StorageDto> Storages { get; } = [];

    public Dictionary<Guid, List<string>> FolderPaths { get; } = [];

    public List<SaveMessageDto> SavedMessages { get; } = [];

    public List<(Guid UserId, SavedAttachmentDto Attachment)> SavedAttachments { get; } = [];

    public List<ConnectedProgram> Programs { get; } = [];

    public List<StandInEvent> Events { get; } = [];

    public static string NewSecret() => Convert.ToHexString(RandomNumberGenerator.GetBytes(32));

    public TokenAnswer IssueTokens(Guid userId)
    {
        lock (this)
        {
            var accessToken = NewSecret();
            var refreshToken = NewSecret();
            AccessTokens[accessToken] = (userId, DateTimeOffset.UtcNow.AddSeconds(Settings.TokenLifetimeSeconds));
            RefreshTokens[refreshToken] = userId;
            return new TokenAnswer(accessToken, refreshToken, Settings.TokenLifetimeSeconds, "Bearer");
        }
    }

    /// <summary>
    /// The user of an "Authorization: Bearer" header value; null for an unknown or expired token.
    /// </summary>
    public StandInUser? UserOf(string? authorization)
    {
        const string scheme = "Bearer ";
        if (authorization is null || !authorization.StartsWith(scheme, StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        lock (this)
        {
            return AccessTokens.TryGetValue(authorization[scheme.Length..].Trim(), out var token)
                   && token.Expires > DateTimeOffset.UtcNow
                ? Settings.Users.FirstOrDefault(user => user.Id == token.UserId)
                : null;
        }
    }

    public void Record(string kind, Guid? userId, Guid? instanceId, object? data)
    {
        lock (this)
        {
            Events.Add(new StandInEvent(DateTimeOffset.UtcNow, kind, userId, instanceId, data));
        }
    }
}
