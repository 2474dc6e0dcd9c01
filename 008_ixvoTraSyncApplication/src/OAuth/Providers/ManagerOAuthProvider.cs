/*
 * Supplies the OAuthProvider base with the Manager client's settings. The client ID, secret and
 * both endpoints are copied from the ManagerOAuthConfig options once, at construction. The
 * redirect URI is read from the options on each call, the response page comes from embedded
 * resources, and the authorization query gets a fixed scope.
 */
using Microsoft.Extensions.Options;
using System.Collections.Specialized;
using System.Net.Http;

namespace ixvoTra.Sync.Application.OAuth.Providers
{
    internal class ManagerOAuthProvider : OAuthProvider, IManagerOAuthProvider
    {
        private readonly IOptions<ManagerOAuthConfig> _options;

        public ManagerOAuthProvider(
            IOptions<ManagerOAuthConfig> options,
            IHttpClientFactory httpClientFactory) : base(httpClientFactory)
        {
            _options = options;

            ClientId = _options.Value.ClientId;
            ClientSecret = _options.Value.ClientSecret;
            AuthEndpoint = _options.Value.AuthEndpoint;
            TokenEndpoint = _options.Value.TokenEndpoint;
        }

        public override string ClientId { get; }

        public override string ClientSecret { get; }

        public override string AuthEndpoint { get; }

        public override string TokenEndpoint { get; }

        protected override string GetRedirectUri()
        {
            return _options.Value.RedirectUri;
        }

        protected override string GetResponseString()
        {
            return Properties.Resources.ManagerOAuthPage;
        }

        protected override void FillAuthUriQuery(NameValueCollection nvc)
        {
            // Overwrites any scope already set. offline_access is the standard OAuth scope that
            // asks for a refresh token.
            nvc["scope"] = "offline_access Manager";
        }
    }
}
