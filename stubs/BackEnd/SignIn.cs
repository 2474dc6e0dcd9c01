// The OAuth 2.0 sign-in server as the program's OAuthProvider meets it (see Program.cs): the
// authorization code flow for the one configured client, with the browser sent back to the
// program's loopback redirect URI, and the refresh_token grant. There is no sign-in form: the
// first configured user is signed in.
using Microsoft.AspNetCore.WebUtilities;

namespace ixvoTra.Sync.Stubs.BackEnd;

public static class SignIn
{
    private static readonly TimeSpan CodeLifetime = TimeSpan.FromMinutes(5);

    public static void MapSignIn(this WebApplication app, StandInState state)
    {
        var client = state.Settings.Client;

        app.MapGet("/connect/authorize", (HttpRequest request) =>
        {
            var query = request.Query;
            string redirectUri = query["redirect_uri"]!;
            // An unknown client or redirect URI is never redirected to.
            if (query["client_id"] != client.ClientId || redirectUri != client.RedirectUri)
            {
                return Results.BadRequest("Unknown client_id or redirect_uri.");
            }

            var answer = new Dictionary<string, string?>();
            if (query.ContainsKey("state"))
            {
                answer["state"] = query["state"];
            }

            var user = state.Settings.Users.FirstOrDefault();

            if (query["response_type"] != "code")
            {
                answer["error"] = "unsupported_response_type";
            }
            else if (user is null)
            {
                answer["error"] = "access_denied";
            }
            else
            {
                var code = StandInState.NewSecret();
                lock (state)
                {
                    state.Codes[code] = new AuthorizationCode(user.Id, redirectUri,
                        DateTimeOffset.UtcNow + CodeLifetime);
                }

                answer["code"] = code;
            }

            return Results.Redirect(QueryHelpers.AddQueryString(redirectUri, answer));
        });

        app.MapPost("/connect/token", async (HttpRequest request) =>
        {
            var form = await request.ReadFormAsync();
            if (form["client_id"] != client.ClientId || form["client_secret"] != client.ClientSecret)
            {
                return Results.Json(new { error = "invalid_client" }, statusCode: StatusCodes.Status401Unauthorized);
            }

            Guid? userId = null;
            lock (state)
            {
                switch (form["grant_type"].ToString())
                {
                    case "authorization_code":
                        // A code is good for one exchange, by the client and redirect URI it was
                        // issued for.
                        if (state.Codes.Remove(form["code"].ToString(), out var code)
                            && code.Expires > DateTimeOffset.UtcNow
                            && code.RedirectUri == form["redirect_uri"])
                        {
                            userId = code.UserId;
                        }

                        break;
                    case "refresh_token":
                        // Each refresh token is replaced by the one issued with the new access token.
                        if (state.RefreshTokens.Remove(form["refresh_token"].ToString(), out var owner))
                        {
                            userId = owner;
                        }

                        break;
                    default:
                        return Results.BadRequest(new { error = "unsupported_grant_type" });
                }
            }

            return userId is null
                ? Results.BadRequest(new { error = "invalid_grant" })
                : Results.Json(state.IssueTokens(userId.Value));
        });
    }
}
