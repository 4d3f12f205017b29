// Stand-in for the part of the NuGet package Azure.ResourceManager.AppService that the portal
// calls (the registry here does not serve that package): a web site resource that can be read,
// restarted and synced from its repository. Each call sends the Resource Manager request through
// the ArmClient's own pipeline, so endpoint, credential and retries are the client's.
using Azure.Core;
using Azure.Core.Pipeline;

namespace Azure.ResourceManager.AppService
{
    public class WebSiteResource : ArmResource
    {
        const string ApiVersion = "2023-12-01";

        internal WebSiteResource(ArmClient client, ResourceIdentifier id) : base(client, id)
        {
        }

        public async Task<Response<WebSiteResource>> GetAsync(CancellationToken cancellationToken = default)
        {
            var response = await SendAsync(RequestMethod.Get, "", cancellationToken);
            return Response.FromValue(new WebSiteResource(Client, Id), response);
        }

        public async Task<Response> RestartAsync(CancellationToken cancellationToken = default)
        {
            return await SendAsync(RequestMethod.Post, "/restart", cancellationToken);
        }

        public async Task<Response> SyncRepositoryAsync(CancellationToken cancellationToken = default)
        {
            return await SendAsync(RequestMethod.Post, "/sync", cancellationToken);
        }

        async Task<Response> SendAsync(RequestMethod method, string action, CancellationToken cancellationToken)
        {
            var message = Pipeline.CreateMessage();
            message.Request.Method = method;
            message.Request.Uri.Reset(new Uri(Endpoint, Id + action + "?api-version=" + ApiVersion));
            await Pipeline.SendAsync(message, cancellationToken);
            var response = message.Response;
            if (response.IsError)
            {
                throw new RequestFailedException(response);
            }
            return response;
        }
    }

    public static class AppServiceExtensions
    {
        public static WebSiteResource GetWebSiteResource(this ArmClient client, ResourceIdentifier id)
        {
            return new WebSiteResource(client, id);
        }
    }
}
