// Replacement for the NuGet package Microsoft.Identity.Web.MicrosoftGraph (not served here): only AddMicrosoftGraph,
// which registers a Microsoft Graph v5 GraphServiceClient that calls Graph as the signed-in user.
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Graph;
using Microsoft.Kiota.Abstractions.Authentication;

namespace Microsoft.Identity.Web
{
    public static class MicrosoftGraphExtensions
    {
        // Registers a scoped GraphServiceClient: base URL from section "BaseUrl", user tokens for the scopes in section "Scopes".
        public static MicrosoftIdentityAppCallsWebApiAuthenticationBuilder AddMicrosoftGraph(
            this MicrosoftIdentityAppCallsWebApiAuthenticationBuilder builder, IConfigurationSection configurationSection)
        {
            string baseUrl = configurationSection["BaseUrl"] ?? "https://graph.microsoft.com/v1.0";
            string[] scopes = (configurationSection["Scopes"] ?? "user.read").Split(' ', StringSplitOptions.RemoveEmptyEntries);
            builder.Services.AddScoped(sp => new GraphServiceClient(
                new BaseBearerTokenAuthenticationProvider(new UserTokenProvider(sp.GetRequiredService<ITokenAcquisition>(), scopes)),
                baseUrl));
            return builder;
        }

        // Kiota access token provider that asks Microsoft.Identity.Web for a token of the signed-in user.
        private sealed class UserTokenProvider(ITokenAcquisition tokens, string[] scopes) : IAccessTokenProvider
        {
            public AllowedHostsValidator AllowedHostsValidator { get; } = new();

            public Task<string> GetAuthorizationTokenAsync(Uri uri, Dictionary<string, object> additionalAuthenticationContext = null,
                CancellationToken cancellationToken = default) => tokens.GetAccessTokenForUserAsync(scopes);
        }
    }
}
