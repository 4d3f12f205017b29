/*
 * Exposes two rollout-resource endpoints on the partial DataController, and both first check that
 * the caller holds at least Contributor access. The suggested-images endpoint loads the host
 * pool's rollout configuration and builds an Azure Resource Graph query around the configured
 * image resource ID. It then reshapes the rows into one flat list: gallery versions come first,
 * then entries built from source VMs, then managed images. The scene endpoint only performs the
 * role check before delegating to RolloutResources. Failed checks set the response status code and
 * return null instead of throwing.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Routing;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Microsoft.IdentityModel.Tokens;
using Microsoft.Identity.Web;
using Microsoft.Identity.Web.Resource;
using Newtonsoft.Json;
using Portal.Models;
using Azure;
using Azure.ResourceManager.Models;
using Microsoft.Extensions.Configuration;
using static Portal.Models.WebAuthenticationHelper;
using System.Text.Json;
using System.Data;
using AutoMapper;
using HydraShared;
using HydraShared.Entities;
using JsonSerializer = System.Text.Json.JsonSerializer;
using Hydra = HydraShared.Hydra;
using Microsoft.Graph;
using static Portal.Models.ViewRolloutResources;
using Microsoft.AspNetCore.Authentication;
using Microsoft.Identity.Web.TokenCacheProviders;
using Microsoft.AspNetCore.Authentication.OpenIdConnect;
using Microsoft.Identity.Web.TokenCacheProviders.InMemory;
using Microsoft.AspNetCore.Http.Features;
using System.Xml.Serialization;
using Microsoft.Kiota.Abstractions;
using System.ComponentModel.DataAnnotations;

namespace Portal.Controllers;

public partial class DataController : ControllerBase
{
    [HttpGet]
    [Route("hostpools/{id}/rolloutResources/suggestedImages")]
    public async Task<List<GeneralResourceClassSimple>> RolloutResourcesSuggestedImagesOnly([FromRoute] Guid id)
    {
        var userWeb = await Portal.Models.WebAuthenticationHelper.GetCurrentUserAsync(_httpContext, _graphServiceClient);
        var hostpoolAccessRole = await userWeb.GetAccessRoleByHostPoolIdAsync(id);
        // The check relies on the ordering of the role enum, so Contributor and any higher role
        // pass.
        if (hostpoolAccessRole < HydraShared.Entities.RoleBasedAccessRole.Contributor)
        {
            HttpContext.Response.StatusCode = 401;
            return null;
        }
        var currentConfig = await Repository.HostPoolsOverviewWithConfigurationGetAsync(id);
        var imageResourceId = currentConfig?.Configuration?.RolloutConfiguration?.ImageResourceId;
        if (string.IsNullOrEmpty(imageResourceId))
        {
            HttpContext.Response.StatusCode = 404;
            return null;
        }


        // A missing subnet ID becomes an empty string, so it counts as non-HCI. The HCI return
        // sets no status code.
        var isHci = (currentConfig?.Configuration?.RolloutConfiguration?.SubNetResourceId ?? "").Contains("/providers/microsoft.azurestackhci/", StringComparison.InvariantCultureIgnoreCase);
        if (isHci)
        {
            return null;
        }
        // Only enabled scenes match, and if none has the pool's scene ID, null is passed to
        // ResourceGraphClass.
        var scene = AuthenticationEngine.AuthenticationScenes.FirstOrDefault(n => n.Enabled && n.Id == currentConfig.Scene);

        // Backslashes are escaped before quotes so the ID can sit inside double-quoted KQL
        // literals. Reversing the order would double the backslashes added for quotes, for example
        // a"b would give a\\"b instead of a\"b.
        var escapedImageResourceId = imageResourceId.Replace("\\", "\\\\").Replace("\"", "\\\"");

        // The first branch groups tagged, non-test managed images by lowercased AVD.SourceVM and
        // names each group by the VM's uppercased resource group and its VM name. Gallery versions
        // are expanded per target region, so one version can yield several rows. The filter keeps
        // IDs starting with the first ten '/' segments of the configured ID. For
        // /subscriptions/s/resourceGroups/rg/providers/Microsoft.Compute/galleries/g/images/def/versions/1
        // that prefix is
        // /subscriptions/s/resourceGroups/rg/providers/Microsoft.Compute/galleries/g/images, which
        // matches every image in gallery g.
        string existingImageQuery =
            $"resources\r\n| where type =~ \"microsoft.compute/images\" and not(isnull(tags['AVD.CreatedAt'])) and not(isnull(tags['AVD.SourceVM'])) and tags['AVD.TestImage']!='1' \r\n| extend x=todatetime(tags['AVD.CreatedAt']),  Name=strcat(toupper(split(tostring(tags['AVD.SourceVM']),@'/')[4]),'/',split(tostring(tags['AVD.SourceVM']),@'/')[8])\r\n| summarize max(x) by Id=tolower(tostring(tags['AVD.SourceVM'])),Name, Type=type\r\n| project-away max_x\r\n| union (\r\nresources\r\n| where (\r\n (\r\ntype =~ \"microsoft.compute/images\" or\r\ntype =~ \"microsoft.compute/galleries\" )\r\n) | project Name=name, Id=id, Type=type, tags, Description=iif(isnull(tags['AVD.Description']),'',tags['AVD.Description']) \r\n| union  (resources\r\n| where (type =~ \"microsoft.compute/galleries/images/versions\" and properties.provisioningState=~\"Succeeded\")  \r\n| extend sigversRegions=properties.publishingProfile.targetRegions\r\n| mvexpand  sigversRegions\r\n| project Name=strcat(split(id,@'/')[10],' ',name), Id=id, Type=type, tags, Description=iif(isnull(tags['AVD.Description']),'',tags['AVD.Description']))\r\n) \r\n| where Id startswith array_strcat(array_slice(split(\"{escapedImageResourceId}\", \"/\"), 0, 10), \"/\") or tags[\"AVD.SourceVM\"] startswith \"{escapedImageResourceId}\"\r\n| order by ['Type'] asc\r\n| project Name=iff((Type =~ 'microsoft.compute/images' or Type =~ 'microsoft.compute/galleries/images/versions') and tags['AVD.TestImage']=='1' ,strcat(Name,' (Test)'), Name), Id, Type, Description | order by Name asc\r\n| order by ['Id'] asc\r\n| order by ['Type'] asc";

        var resourceGraph = new ResourceGraphClass(scene, _logger);

        List<GeneralResourceClassSimple> existingImages =
            await resourceGraph.QueryResourceGraph<GeneralResourceClassSimple>(existingImageQuery);
        List<GeneralResourceClassSimple> suggestedImages = new List<GeneralResourceClassSimple>();
        var latestVersion = "";
        // Gallery entries are built only when the configured ID is neither a VM nor a managed
        // image. Both IndexOf checks are case-sensitive and use different casings.
        if (imageResourceId.IndexOf("/providers/microsoft.compute/virtualmachines/") <= -1 && imageResourceId.IndexOf("/providers/Microsoft.Compute/images/") <= -1)
        {
            foreach (var image in existingImages.Where(n => n.Type.Equals("microsoft.compute/galleries/images/versions", StringComparison.CurrentCultureIgnoreCase)))
            {
                var versionId = HydraShared.Tools.Az.GetPartsOfId(image.Id, 10);
                // A "Newest" entry is inserted whenever versionId differs from the previous row's,
                // so this grouping depends on the query's ordering keeping equal keys adjacent.
                if (!String.Equals(latestVersion, versionId, StringComparison.CurrentCultureIgnoreCase))
                {
                    // For version rows, the query built Name as the image definition name, then a
                    // space, then the version. For example "def 1.0.0" becomes "def - Newest".
                    var latestName = image.Name.Split(" ")[0] + " - Newest";
                    suggestedImages.Add(new GeneralResourceClassSimple() { Name = latestName, Id = versionId, Description = image.Description });
                    latestVersion = versionId;
                }
                // Each version row is added after its possible "Newest" entry, and repeats from
                // per-region expansion are kept.
                suggestedImages.Add(new GeneralResourceClassSimple() { Name = image.Name, Id = image.Id, Description = image.Description });
            }
        }
        // These rows come from the grouped source-VM branch of the query, since their IDs are VM
        // IDs. They are added whichever branch ran above.
        foreach (var image in existingImages.Where(n => n.Id.IndexOf("/providers/microsoft.compute/virtualmachines/", StringComparison.CurrentCultureIgnoreCase) > -1).ToList())
        {
            suggestedImages.Add(new GeneralResourceClassSimple() { Name = image.Name, Id = image.Id, Description = image.Description });
        }
        // Unlike the check at 77, this match ignores case.
        foreach (var image in existingImages.Where(n => n.Id.IndexOf("/providers/Microsoft.Compute/images/", StringComparison.CurrentCultureIgnoreCase) > -1))
        {
            suggestedImages.Add(new GeneralResourceClassSimple() { Name = image.Name, Id = image.Id, Description = image.Description });
        }

        return suggestedImages;

    }
    [HttpGet]
    [Route("scenes/{id}/rolloutResources/subscriptions/{subscriptionId}/locations/{location}")]
    public async Task<ViewRolloutResources?> RolloutResourcesWithExtendedLocation([FromRoute] Guid id, [FromRoute] string subscriptionId, [FromRoute] string location)
    {
        var userWeb = await Portal.Models.WebAuthenticationHelper.GetCurrentUserAsync(_httpContext, _graphServiceClient);
        // The same pattern applies here, but access is resolved against the scene ID instead of a
        // host pool.
        var sceneAccessRole = await userWeb.GetAccessRoleBySceneIdAsync(id);
        if (sceneAccessRole < HydraShared.Entities.RoleBasedAccessRole.Contributor)
        {
            HttpContext.Response.StatusCode = 401;
            return null;
        }

        // The extended-location parameters are passed through unchanged, with an empty string as
        // the final argument.
        return await RolloutResources(id, subscriptionId, location, "");
    }
}
