/*
 * Serves three endpoints of the data controller. The first returns VM imaging info for a scene to
 * callers whose role on that scene is at least Editor. The other two let a full admin restart this
 * App Service web app or sync its deployment repository. Restart and Update follow the same steps:
 * choose an Azure authority host from the AzureAd:Cloud setting, find the subscription, build the
 * site's ARM resource id from App Service environment variables, fetch the site and call one
 * operation on it. Each method checks the caller before making any Azure call.
 */
using System.Runtime.InteropServices;
using Azure.Core;
using Azure.Identity;
using Azure.ResourceManager;
using Azure.ResourceManager.AppService;
using Azure.ResourceManager.Resources;
using HydraShared;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.Graph;
using Microsoft.Identity.Web;
using Portal.Models;
using Environment = System.Environment;

namespace Portal.Controllers;

public partial class DataController : ControllerBase
{
    /// <summary>
    /// GET and OPTIONS requests on this route both run the full body, including the role check.
    /// </summary>
    [HttpGet("{id}"), HttpOptions("{id}")]
    public async Task<IEnumerable<ResourceGraphClass.VmImagingInfoClass>?>  GetVMSForImagingInfoScene(Guid id)
    {
        // The caller is resolved from the current HTTP context through Microsoft Graph, and the
        // role is then looked up for this scene id.
        var user = await WebAuthenticationHelper.GetCurrentUserAsync(this._httpContext, this._graphServiceClient);
        var role = await user.GetAccessRoleBySceneIdAsync(id);
        // Roles are compared by their order, so Editor and every role above it may list imaging
        // info for the scene; lower roles get 401 and a null body.
        if (role < HydraShared.Entities.RoleBasedAccessRole.Editor)
        {
            this.HttpContext.Response.StatusCode = 401;
            return null;
        }

        // The scene is looked up by id in the AuthenticationEngine's in-memory scene list, and the
        // result is passed to ResourceGraphClass as is.
        var scene =
            AuthenticationEngine.AuthenticationScenes.FirstOrDefault(a=> a.Id == id);
        var resourceObject =
            new ResourceGraphClass(scene,
                this._logger);

        // Awaited here, so any failure from the resource graph query reaches the caller rather
        // than being turned into a status code.
        return await resourceObject.GetVmForImagingInfo();
    }

    /// <summary>
    /// Only a caller with IsFullAdmin may run this. Anyone else gets 401 with false as the body,
    /// and no Azure call is made.
    /// </summary>
    [HttpGet("Restart"), HttpOptions("Restart")]
    public async Task<ActionResult<bool>> RestartWebApp()
    {
        var user = await WebAuthenticationHelper.GetCurrentUserAsync(this._httpContext, this._graphServiceClient);
        if (user.IsFullAdmin == false)
        {
            this.HttpContext.Response.StatusCode = 401;
            return StatusCode(401, false);
        }

        try
        {
            // The setting name includes a colon, so it is read exactly as written from the process
            // environment.
            var cloud = System.Environment.GetEnvironmentVariable("AzureAd:Cloud");
            
       
            this._logger.LogInformation("Environment string from app settings: " +cloud,
                _category: "Restart");
            // Public cloud is the default. The setting is matched case-insensitively against three
            // cloud names, and a null or unmatched value keeps the public host. For example,
            // "azurechinacloud" selects AzureChina.
            Uri uri = AzureAuthorityHosts.AzurePublicCloud;
            if (string.Equals(cloud, "AzureChinaCloud", StringComparison.CurrentCultureIgnoreCase))
                uri = AzureAuthorityHosts.AzureChina;
            else if (string.Equals(cloud, "AzureGermanCloud", StringComparison.CurrentCultureIgnoreCase))
                uri = AzureAuthorityHosts.AzureGermany;
            else if (string.Equals(cloud, "AzureUSGovernment", StringComparison.CurrentCultureIgnoreCase))
                uri = AzureAuthorityHosts.AzureGovernment;
            // The authority host decides which cloud DefaultAzureCredential signs in against, so
            // it must match the cloud that hosts the site.
            var credentialOptions = new DefaultAzureCredentialOptions
            {
                AuthorityHost = uri
            };
            
            
  
            // Only the part before the first "+" is kept, and only if it parses as a Guid. For
            // example, "<guid>+rest" gives "<guid>". A value with no "+", a missing value, or a
            // non-Guid prefix all give null.
            var subscriptionGuidString =
                Environment.GetEnvironmentVariable("WEBSITE_OWNER_NAME");
            if ((subscriptionGuidString ?? string.Empty).Contains("+"))
            {
                
                subscriptionGuidString = subscriptionGuidString.Split("+")[0];
                if (!Guid.TryParse(subscriptionGuidString, out _))
                {
                    subscriptionGuidString = null;
                }
            }
            else
            {
                subscriptionGuidString = null;
            }

            SubscriptionResource subscription = null;
            ArmClient armClient;
            // With no subscription id, the ArmClient is built without one and the credential's
            // default subscription is used. Otherwise the named subscription is fetched directly.
            if (subscriptionGuidString is null)
            {
                armClient =
                    new ArmClient(
                        new
                            DefaultAzureCredential(credentialOptions), null, AuthenticationEngine.ArmOptions());
                subscription =
                    await armClient
                        .GetDefaultSubscriptionAsync();
            }
            else
            {
                armClient =
                    new ArmClient(
                        new
                            DefaultAzureCredential(credentialOptions), subscriptionGuidString, AuthenticationEngine.ArmOptions());
                subscription =
                    await armClient.GetSubscriptionResource(
                        SubscriptionResource
                            .CreateResourceIdentifier(subscriptionGuidString)).GetAsync();
            }

            // The id is re-read from the fetched subscription, so the resource id below always
            // uses the subscription that ARM actually returned, whichever branch found it.
            subscriptionGuidString = 
                subscription.Data
                    .SubscriptionId;

            // This address is built only to be written to the log.
            var url = "https://"+ System.Environment.GetEnvironmentVariable("WEBSITE_HOSTNAME")+ "/Account/signin";
            this._logger.LogInformation("Subscription id: "+subscriptionGuidString,
                _category: "Restart");
            this._logger.LogInformation("Resource group name: " + Environment.GetEnvironmentVariable("WEBSITE_RESOURCE_GROUP"),
                _category: "Restart");
            this._logger.LogInformation("Web app name: " + Environment.GetEnvironmentVariable("WEBSITE_SITE_NAME"),
                _category: "Restart");
            this._logger.LogInformation("Web app fqdn: " + Environment.GetEnvironmentVariable("WEBSITE_HOSTNAME"),
                _category: "Restart");
            this._logger.LogInformation("Test uri: " + url,
                _category: "Restart");
            // The resource group and site name come straight from the environment. If either is
            // missing, the path has an empty segment, and the parse or fetch below throws into the
            // catch.
            var resourceIdString =
                $"/subscriptions/{subscriptionGuidString}/resourceGroups/{Environment.GetEnvironmentVariable("WEBSITE_RESOURCE_GROUP")}/providers/Microsoft.Web/sites/{Environment.GetEnvironmentVariable("WEBSITE_SITE_NAME")}";
            this._logger.LogInformation("The resource id of this web app is: " + resourceIdString,
                _category: "Restart");
            
           
            
            // GetAsync loads the site first, so a wrong id or missing permission fails here,
            // before any restart is sent.
            var result = 
                await armClient.GetWebSiteResource(new ResourceIdentifier(resourceIdString)).GetAsync();
          
          
            var website = result.Value;
            
            // The restart runs against the very app serving this request, so the caller may lose
            // the connection even though true is returned.
            await website.RestartAsync();
           
            
            return true;
        }
        catch (Exception ex)
        {
            // Any failure from the credential, subscription lookup, id parsing or restart lands
            // here and is logged under the Restart category.
            this.HttpContext.Response.StatusCode = 400;
            this._logger.LogError(ex,"Error during restart: " +ex.Message, _category: "Restart");
            // The message text is the response body, so the client sees the plain message instead
            // of a serialized false.
            return new ContentResult { Content = ex.Message, StatusCode = 400 };
        }
    }

    /// <summary>
    /// Same admin rule and same steps as Restart. The difference is that the fetched site is told
    /// to sync its deployment repository instead of restarting.
    /// </summary>
    [HttpGet("Update"), HttpOptions("Update")]
    public async Task<ActionResult<bool>> UpdateWebApp()
    {
        
        var user = await WebAuthenticationHelper.GetCurrentUserAsync(this._httpContext, this._graphServiceClient);
        if (user.IsFullAdmin == false)
        {
            this.HttpContext.Response.StatusCode = 401;
            return StatusCode(401, false);
        }

        try
        {
            var cloud = System.Environment.GetEnvironmentVariable("AzureAd:Cloud");
       
            this._logger.LogInformation("Environment string from app settings: " +cloud,
                _category: "Update");
            Uri uri = AzureAuthorityHosts.AzurePublicCloud;
            if (string.Equals(cloud, "AzureChinaCloud", StringComparison.CurrentCultureIgnoreCase))
                uri = AzureAuthorityHosts.AzureChina;
            else if (string.Equals(cloud, "AzureGermanCloud", StringComparison.CurrentCultureIgnoreCase))
                uri = AzureAuthorityHosts.AzureGermany;
            else if (string.Equals(cloud, "AzureUSGovernment", StringComparison.CurrentCultureIgnoreCase))
                uri = AzureAuthorityHosts.AzureGovernment;
            var credentialOptions = new DefaultAzureCredentialOptions
            {
                AuthorityHost = uri
            };


            // Same subscription rule as in Restart: the Guid before the first "+", or null so that
            // the default subscription is used.
            var subscriptionGuidString =
                Environment.GetEnvironmentVariable("WEBSITE_OWNER_NAME");
            if ((subscriptionGuidString ?? string.Empty).Contains("+"))
            {
                
                subscriptionGuidString = subscriptionGuidString.Split("+")[0];
                if (!Guid.TryParse(subscriptionGuidString, out _))
                {
                    subscriptionGuidString = null;
                }
            }
            else
            {
                subscriptionGuidString = null;
            }

            SubscriptionResource subscription = null;
            ArmClient armClient;
            if (subscriptionGuidString is null)
            {
                armClient =
                    new ArmClient(
                        new
                            DefaultAzureCredential(credentialOptions), null, AuthenticationEngine.ArmOptions());
                subscription =
                    await armClient
                        .GetDefaultSubscriptionAsync();
            }
            else
            {
                armClient =
                    new ArmClient(
                        new
                            DefaultAzureCredential(credentialOptions), subscriptionGuidString, AuthenticationEngine.ArmOptions());
                subscription =
                    await armClient.GetSubscriptionResource(
                        SubscriptionResource
                            .CreateResourceIdentifier(subscriptionGuidString)).GetAsync();
            }

            // From here on the subscription id is the one ARM returned, not the raw environment
            // value.
            subscriptionGuidString = subscription.Data
                    .SubscriptionId;
            
            var url = "https://"+ System.Environment.GetEnvironmentVariable("WEBSITE_HOSTNAME")+ "/Account/signin";
            this._logger.LogInformation("Subscription id: "+subscriptionGuidString,
                _category: "Update");
            this._logger.LogInformation("Resource group name: "+Environment.GetEnvironmentVariable("WEBSITE_RESOURCE_GROUP"),
                _category: "Update");
            this._logger.LogInformation("Web app name: "+Environment.GetEnvironmentVariable("WEBSITE_SITE_NAME"),
                _category: "Update");
            this._logger.LogInformation("Web app fqdn: "+Environment.GetEnvironmentVariable("WEBSITE_HOSTNAME"),
                _category: "Update");
            this._logger.LogInformation("Test uri: " + url,
                _category: "Update");
            var resourceIdString =
                $"/subscriptions/{subscriptionGuidString}/resourceGroups/{Environment.GetEnvironmentVariable("WEBSITE_RESOURCE_GROUP")}/providers/Microsoft.Web/sites/{Environment.GetEnvironmentVariable("WEBSITE_SITE_NAME")}";

            this._logger.LogInformation("The resource id of this web app is: " + resourceIdString,
                _category: "Update");
            
           
            
            // The site is fetched before the sync, so a bad resource id fails before anything is
            // triggered.
            var result =
                await armClient.GetWebSiteResource(new ResourceIdentifier(resourceIdString)).GetAsync();
            
            
            this._logger.LogInformation("Syncing application",
                _category: "Update");
            // The chosen authority host is logged so a failed sync can be traced to a mismatched
            // cloud setting.
            this._logger.LogInformation("Azure Cloud: "+uri,
                _category: "Update");
          
            var website = result.Value;
            // The method returns true once the sync call completes. It does not wait for a new
            // deployment to start or finish.
            await website.SyncRepositoryAsync();
           
            
            return true;
        }
        catch (Exception ex)
        {
            // Errors are logged under the Update category, so they stay separate from Restart
            // failures in the logs.
            this.HttpContext.Response.StatusCode = 400;
            this._logger.LogError(ex,"Error during update: " +ex.Message, _category: "Update");
            // As in Restart, the message text is the body so the caller can read the reason.
            return new ContentResult { Content = ex.Message, StatusCode = 400 };
        }
    }
    
}
