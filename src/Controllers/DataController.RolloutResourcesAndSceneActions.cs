/*
 * Serves the portal's scene-level data endpoints: one collects the Azure resources a deployment
 * form can pick from, and the others queue scene actions or read and save file-share automation
 * settings. Every endpoint first resolves the signed-in user and compares their role for the scene
 * against a minimum, answering 401 when it falls short. RolloutResources starts a resource-group
 * listing, two Resource Graph queries and, outside HCI, a VM size lookup at the same time. Once
 * all of them finish, it sorts their rows into the typed lists of a ViewRolloutResources. The POST
 * endpoints store an Action through Repository.ActionSetOrUpdateAsync and then return whatever
 * WaitForCompletion yields for it.
 */
using ResourceType = HydraShared.Entities.ResourceType;
using Azure.Core;
using HydraShared;
using HydraShared.Entities;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Graph;
using Microsoft.Identity.Web;
using Newtonsoft.Json;
using Portal.Controllers;
using Portal.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Action = HydraShared.Entities.Action;

namespace Portal.Controllers;

public partial class DataController : ControllerBase
{
    /// <summary>
    /// Builds the pick lists for a rollout into one subscription and location. A non-empty
    /// extendedlocation switches to the HCI queries and leaves the VM size list empty. Callers need
    /// at least Deployer, in the enum's order, for the scene.
    /// </summary>
    [HttpGet]
    [Route("scenes/{id}/rolloutResources/subscriptions/{subscriptionId}/locations/{location}/extendedLocations/{extendedlocation}")]
    public async Task<ViewRolloutResources> RolloutResources([FromRoute] Guid id, [FromRoute] string subscriptionId, [FromRoute] string location, [FromRoute] string extendedlocation)
    {
        var userWeb = await WebAuthenticationHelper.GetCurrentUserAsync(_httpContext, _graphServiceClient);
        var roleBase = await userWeb.GetAccessRoleBySceneIdAsync(id);
        // A failed check sets 401 and returns null, so the client gets an empty body rather than
        // an error object.
        if (roleBase < RoleBasedAccessRole.Deployer)
        {
            HttpContext.Response.StatusCode = (int)System.Net.HttpStatusCode.Unauthorized;
            return null;
        }

        // Only emptiness is tested, so any non-empty route segment selects the HCI branch.
        var isHci = !string.IsNullOrEmpty(extendedlocation);

        // Scenes are loaded before the lookup below so that AuthenticationScenes holds the entry
        // for this id.
        await AuthenticationEngine.SceneLoadAsync(false);
        _logger.LogDebug($"Loading scenes. Current number of scenes: {AuthenticationEngine.AuthenticationScenes.Count}");
        // Only enabled scenes match. The role check above does not prove that the scene exists, so
        // a missing one ends here as 404.
        var auth = AuthenticationEngine.AuthenticationScenes.FirstOrDefault(n => n.Enabled && n.Id == id);
        if (auth == null)
        {
            HttpContext.Response.StatusCode = (int)System.Net.HttpStatusCode.NotFound;
            return null;
        }
        // The ARM client comes from the scene's own credentials, so the resource-group listing
        // runs under the scene's identity and not the user's.
        var arm = await auth.GetAzResArmClientAsync();

        var rolloutResources = new ViewRolloutResources();
        var sub = arm.GetSubscriptionResource(new ResourceIdentifier("/subscriptions/" + subscriptionId));
        // The task is started but not awaited here, so the listing runs alongside the graph
        // queries and is joined in Task.WhenAll below.
        var rgsT = AzureResources.GetResourceGroupsNameAndIdOnlyAsync(sub);

        // Every route value is escaped before it is spliced into the double-quoted KQL literals,
        // so a quote in the input cannot end the literal early.
        var subscriptionIdKql = EscapeKql(subscriptionId);
        var locationKql = EscapeKql(location);
        var extendedlocationKql = EscapeKql(extendedlocation);

        // Original Query for VMs
        var query1 = $@"resources
| where type =~ ""microsoft.network/loadBalancers"" and subscriptionId =~ ""{subscriptionIdKql}"" and location =~ ""{locationKql}"" 
| extend bp=properties.backendAddressPools
| mv-expand todynamic(bp)
| project Name=strcat(name,""/"",bp.name), Id=tostring(bp.id), Type=type, Description=iif(isnull(tags['AVD.Description']),'',tags['AVD.Description'])
| union  (resources
| where (subscriptionId =~ ""{subscriptionIdKql}"" and location =~ ""{locationKql}""
and (
type =~ ""microsoft.compute/proximityplacementgroups"" or 
type =~ ""microsoft.network/networkSecurityGroups"" or 
type =~ ""microsoft.network/applicationSecurityGroups"" or 
type =~ ""microsoft.compute/availabilitysets"" or
type =~ ""microsoft.compute/images"" or
(type =~ ""microsoft.keyvault/vaults"" and properties.enabledForDeployment) or
type =~ ""microsoft.compute/galleries"" or
type =~ ""microsoft.compute/diskencryptionsets"")
or type =~ ""microsoft.OperationalInsights/workspaces""
 or
type =~ ""microsoft.insights/datacollectionrules"") | project Name=name, Id=id, Type=type, tags, Description=iif(isnull(tags['AVD.Description']),'',tags['AVD.Description'])) 
| union  (resources
| where (type =~ ""microsoft.compute/galleries/images/versions"" and properties.provisioningState=~""Succeeded"")  
| extend sigversRegions=properties.publishingProfile.targetRegions
| mvexpand  sigversRegions
| where replace(@' ',@'',tostring(sigversRegions.name)) =~ ""{locationKql}""
| project Name=strcat(split(id,@'/')[10],' ',name), Id=id, Type=type, tags, Description=iif(isnull(tags['AVD.Description']),'',tags['AVD.Description'])
) | project Name=iff((Type =~ 'microsoft.compute/images' or Type =~ 'microsoft.compute/galleries/images/versions') and tags['AVD.TestImage']=='1' ,strcat(Name,' (Test)'), Name), Id, Type, Description | order by Name asc";

        // Finds managed images tagged with a creation time and a source VM, leaving out test
        // images, and reduces them to one row per source VM. The summarize groups by the
        // lowercased source VM id, so that id and not the image id becomes the row's Id. For a
        // source id
        // /subscriptions/s/resourceGroups/rg/providers/Microsoft.Compute/virtualMachines/vm,
        // splitting on '/' puts rg at index 4 and vm at index 8, which gives the Name "RG/vm".
        var query2 = $@"resources
| where type =~ ""microsoft.compute/images"" and not(isnull(tags['AVD.CreatedAt'])) and not(isnull(tags['AVD.SourceVM'])) and tags['AVD.TestImage']!='1' and subscriptionId =~ ""{subscriptionIdKql}"" and location =~ ""{locationKql}"" 
| extend x=todatetime(tags['AVD.CreatedAt']),  Name=strcat(toupper(split(tostring(tags['AVD.SourceVM']),@'/')[4]),'/',split(tostring(tags['AVD.SourceVM']),@'/')[8])
| summarize max(x) by Id=tolower(tostring(tags['AVD.SourceVM'])),Name, Type=type
| project-away max_x| order by Name asc";

        // HCI Queries
        if (isHci)
        {
            // The HCI version keeps key vaults, disk encryption sets, workspaces and data
            // collection rules, and swaps the compute types for HCI gallery and marketplace
            // images. Those images must sit on the custom location whose name is segment 8 of
            // extendedLocation.name.
            query1 = $@"resources
| extend extendedLocationName=split(extendedLocation.name,""/"")[8]
| where (subscriptionId =~ ""{subscriptionIdKql}"" and location =~ ""{locationKql}""
and (
(type =~ ""microsoft.keyvault/vaults"" and properties.enabledForDeployment) or
(extendedLocationName =~ ""{extendedlocationKql}"" and ((type =~ ""microsoft.azurestackhci/galleryimages"" and properties.provisioningState=~""Succeeded"") or
type =~ ""microsoft.azurestackhci/marketplacegalleryimages"")) or
type =~ ""microsoft.compute/diskencryptionsets"")
or type =~ ""microsoft.OperationalInsights/workspaces""
 or
type =~ ""microsoft.insights/datacollectionrules"") | project Name=name, Id=id, Type=type, tags, Description=iif(isnull(tags['AVD.Description']),'',tags['AVD.Description'])
| project Name=iff((Type =~ 'microsoft.compute/images' or Type =~ 'microsoft.compute/galleries/images/versions') and tags['AVD.TestImage']=='1' ,strcat(Name,' (Test)'), Name), Id, Type, Description | order by Name asc";

            // Same per-source-VM reduction as the non-HCI query2, but over succeeded HCI gallery
            // images on the given custom location.
            query2 = $@"resources
| extend extendedLocationName=split(extendedLocation.name,""/"")[8]
| where (type =~ ""microsoft.azurestackhci/galleryimages"" and properties.provisioningState=~""Succeeded"") and not(isnull(tags['AVD.CreatedAt'])) and not(isnull(tags['AVD.SourceVM'])) and tags['AVD.TestImage']!='1' and subscriptionId =~ ""{subscriptionIdKql}"" and extendedLocationName =~ ""{extendedlocationKql}"" and location =~ ""{locationKql}"" 
| extend x=todatetime(tags['AVD.CreatedAt']),  Name=strcat(toupper(split(tostring(tags['AVD.SourceVM']),@'/')[4]),'/',split(tostring(tags['AVD.SourceVM']),@'/')[8])
| summarize max(x) by Id=tolower(tostring(tags['AVD.SourceVM'])),Name, Type=type
| project-away max_x| order by Name asc";
        }

        // Running Queries
        var resourcesTask = new ResourceGraphClass(auth, _logger).QueryResourceGraph<GeneralResourceClassSimple>(query1);
        // Each query gets its own ResourceGraphClass instance, and both run at the same time.
        var imagesFromVmTask = new ResourceGraphClass(auth, _logger).QueryResourceGraph<GeneralResourceClassSimple>(query2);
        // Stays null for HCI. That is why the two WhenAll calls below are split: Task.WhenAll
        // throws when one of its tasks is null.
        Task<List<VmSize>> vmSizes = null;
        if (!isHci)
        {
            vmSizes = AzureResources.VmSizesAsync(subscriptionId, location, auth, _logger);
        }

        if (isHci)
        {
            await Task.WhenAll(rgsT, resourcesTask, imagesFromVmTask);
        }
        else
        {
            await Task.WhenAll(rgsT, resourcesTask, vmSizes, imagesFromVmTask);
        }

        // A null result from either query is treated as empty.
        var resGraph = await resourcesTask ?? new List<GeneralResourceClassSimple>();
        var resGraphImageFromVm = await imagesFromVmTask ?? new List<GeneralResourceClassSimple>();
        // For HCI the null task is never awaited, and an empty list stands in for the sizes.
        var vmSizesR = (isHci ? new List<VmSize>() : await vmSizes);
        var rgs = await rgsT;

        // Resource groups are listed alphabetically with only name and id.
        foreach (var rg in rgs.ToList().OrderBy(n => n.Name))
        {
            rolloutResources.ResourceGroups.Add(new GeneralResourceClassSimple
            {
                Name = rg.Name,
                Id = rg.Id
            });
        }

        // AvailabilitySets
        foreach (var availSet in resGraph.Where(n => n.Type.Contains("availabilitysets", System.StringComparison.CurrentCultureIgnoreCase)))
        {
            rolloutResources.AvailabilitySets.Add(new GeneralResourceClassSimple
            {
                Name = availSet.Name,
                Id = availSet.Id
            });
        }

        // LogAnalyticsWorkspaces
        foreach (var workspace in resGraph.Where(n => n.Type.Contains("workspaces", System.StringComparison.CurrentCultureIgnoreCase)))
        {
            rolloutResources.LogAnalyticsWorkspaces.Add(new GeneralResourceClassSimple
            {
                Name = workspace.Name,
                Id = workspace.Id
            });
        }

        // DataCollectionRules
        foreach (var rule in resGraph.Where(n => n.Type.Contains("datacollectionrules", System.StringComparison.CurrentCultureIgnoreCase)))
        {
            // The resource group taken from the id is appended, so rules with the same name in
            // different groups can be told apart.
            rolloutResources.DataCollectionRules.Add(new GeneralResourceClassSimple
            {
                Name = rule.Name + " (" + Tools.Az.GetResourceGroupFromId(rule.Id) + ")",
                Id = rule.Id
            });
        }

        // Asgs
        foreach (var asg in resGraph.Where(n => n.Type.Contains("applicationSecurityGroups", System.StringComparison.CurrentCultureIgnoreCase)))
        {
            rolloutResources.Asgs.Add(new GeneralResourceClassSimple
            {
                Name = asg.Name,
                Id = asg.Id
            });
        }

        // Nsgs
        foreach (var nsg in resGraph.Where(n => n.Type.Contains("networkSecurityGroups", System.StringComparison.CurrentCultureIgnoreCase)))
        {
            rolloutResources.Nsgs.Add(new GeneralResourceClassSimple
            {
                Name = nsg.Name,
                Id = nsg.Id
            });
        }

        // Pxms
        foreach (var pxm in resGraph.Where(n => n.Type.Contains("proximityplacementgroups", System.StringComparison.CurrentCultureIgnoreCase)))
        {
            rolloutResources.Pxms.Add(new GeneralResourceClassSimple
            {
                Name = pxm.Name,
                Id = pxm.Id
            });
        }

        // LoadBalancerPools
        foreach (var pool in resGraph.Where(n => n.Type.Contains("loadBalancers", System.StringComparison.CurrentCultureIgnoreCase)))
        {
            // These rows are backend pools, not load balancers: query1 expands each balancer's
            // backendAddressPools into "balancer/pool" names with the pool id.
            rolloutResources.LoadBalancerPools.Add(new GeneralResourceClassSimple
            {
                Name = pool.Name,
                Id = pool.Id
            });
        }

        // Images
        foreach (var image in resGraph.Where(n => n.Type.Equals("microsoft.compute/images", System.StringComparison.CurrentCultureIgnoreCase)))
        {
            // Exact type matches are used from here on. The "(Test)" suffix that query1 adds to
            // images tagged AVD.TestImage=1 is kept in the name.
            rolloutResources.Images.Add(new GeneralResourceClassSimple
            {
                Name = image.Name,
                Id = image.Id,
                Description = image.Description
            });
        }

        // HCI Images
        foreach (var image in resGraph.Where(n => n.Type.Equals("microsoft.azurestackhci/galleryImages", System.StringComparison.CurrentCultureIgnoreCase)))
        {
            rolloutResources.HciImages.Add(new GeneralResourceClassSimple
            {
                Name = image.Name,
                Id = image.Id,
                Description = image.Description
            });
        }

        foreach (var image in resGraph.Where(n => n.Type.Equals("microsoft.azurestackhci/marketplaceGalleryImages", System.StringComparison.CurrentCultureIgnoreCase)))
        {
            rolloutResources.HciMarketPlaceImages.Add(new GeneralResourceClassSimple
            {
                Name = image.Name,
                Id = image.Id,
                Description = image.Description
            });
        }

        // DiskEncrypiontSet
        foreach (var diskenc in resGraph.Where(n => n.Type.Equals("microsoft.compute/diskencryptionsets", System.StringComparison.CurrentCultureIgnoreCase)))
        {
            rolloutResources.DiskEncryptionSets.Add(new GeneralResourceClassSimple
            {
                Name = diskenc.Name,
                Id = diskenc.Id,
                Description = diskenc.Description
            });
        }

        // KeyVaults
        foreach (var keyVault in resGraph.Where(n => n.Type.Equals("microsoft.keyvault/vaults", System.StringComparison.CurrentCultureIgnoreCase)))
        {
            // Only vaults with properties.enabledForDeployment are returned by both versions of
            // query1.
            rolloutResources.KeyVaults.Add(new GeneralResourceClassSimple
            {
                Name = keyVault.Name,
                Id = keyVault.Id,
                Description = keyVault.Description
            });
        }

        // ImagesFromVm
        foreach (var image in resGraphImageFromVm)
        {
            // Each entry's Id is the lowercased source VM id from query2, not an image id.
            rolloutResources.ImagesFromVm.Add(new GeneralResourceClassSimple
            {
                Name = image.Name,
                Id = image.Id,
                Description = image.Description
            });
        }

        // ImageVersions
        var imageIdPrev = "";
        // Version rows are ordered by name, and each name starts with segment 10 of the id
        // followed by a space, so versions of one image definition are adjacent. Whenever
        // GetPartsOfId(image.Id, 10) differs case-insensitively from the previous value, a
        // "Newest" entry whose Id is that value is inserted before the first version. For rows
        // named "win11 1.0.1" and "win11 1.0.2", the list becomes "win11 - Newest", "win11 1.0.1",
        // "win11 1.0.2".
        foreach (var image in resGraph.Where(n => n.Type.Equals("microsoft.compute/galleries/images/versions", System.StringComparison.CurrentCultureIgnoreCase)))
        {
            var imageId = Tools.Az.GetPartsOfId(image.Id, 10);
            if (!string.Equals(imageIdPrev, imageId, StringComparison.CurrentCultureIgnoreCase))
            {
                var latestName = image.Name.Split(" ")[0] + " - Newest";
                rolloutResources.ImageVersions.Add(new GeneralResourceClassSimple
                {
                    Name = latestName,
                    Id = imageId,
                    Description = image.Description
                });
                imageIdPrev = imageId;
            }
            rolloutResources.ImageVersions.Add(new GeneralResourceClassSimple
            {
                Name = image.Name,
                Id = image.Id,
                Description = image.Description
            });
        }

        // VmSizes
        var vmSizesAvailable = new List<ViewRolloutResources.VmSizeResource>();
        // Sizes are processed in name order. The final list is re-sorted by Family, and OrderBy is
        // stable, so sizes with equal Family keep this name order.
        foreach (var vmsize in vmSizesR.OrderBy(n => n.name))
        {
            // Only the "Standard_" prefix is removed. A name that is exactly "Standard_" becomes
            // empty, and its Sort is then left as it came from VmSizesAsync.
            var vmSizeString = vmsize.name.Replace("Standard_", "");
            if (!string.IsNullOrEmpty(vmSizeString))
            {
                if (vmSizeString.StartsWith("Basic"))
                {
                    // An empty key puts Basic sizes ahead of every other family after the final
                    // sort.
                    vmsize.Sort = "";
                }
                else
                {
                    // The key is the name with all digits removed, followed by the core count
                    // padded to eight digits, so sizes group by series and then rise by cores. For
                    // D4s_v3 with 4 cores, the digits go and leave "Ds_v", and the key becomes
                    // "Ds_v00000004".
                    vmsize.Sort = $"{vmSizeString.Replace("0", "").Replace("8", "").Replace("9", "").Replace("1", "").Replace("2", "").Replace("3", "").Replace("4", "").Replace("5", "").Replace("6", "").Replace("7", "")}{vmsize.numberOfCores:D8}";
                }
            }

            var confidentialSuffix = "";
            // Case-insensitive and unanchored, so it matches anywhere in names such as DC4as_v5 or
            // EC8ads_v5.
            var isConfidential = Regex.IsMatch(vmSizeString, "[DE]C\\d+(?:as|ads)_v5", RegexOptions.IgnoreCase);
            if (isConfidential)
            {
                confidentialSuffix = ", Confidential VM";
            }
            // Builds a fixed-width label: the name padded to 16 characters, cores padded to 3, and
            // memory divided by 1024 and padded to 4. For D4s_v3 with 4 cores and 16384 MB this
            // gives "D4s_v3          (Cores:   4,GB-Ram:   16)".
            vmSizeString = vmSizeString.PadRight(16, ' ') + "(Cores: " + vmsize.numberOfCores.ToString().PadLeft(3, ' ') + ",GB-Ram: " + (vmsize.memoryInMB / 1024).ToString().PadLeft(4, ' ') + confidentialSuffix + ")";
            vmSizesAvailable.Add(new ViewRolloutResources.VmSizeResource
            {
                Name = vmSizeString,
                Cores = vmsize.numberOfCores,
                MemoryGb = vmsize.memoryInMB / 1024,
                Id = vmsize.name,
                Family = vmsize.Sort
            });
        }
        // The Family sort key decides the final order, while Id keeps the full size name including
        // "Standard_".
        rolloutResources.VmSizes = vmSizesAvailable.OrderBy(n => n.Family).ToList();

        return rolloutResources;
    }

    /// <summary>
    /// Makes a value fit inside a double-quoted KQL string literal, with null treated as empty.
    /// Backslashes are doubled before quotes are escaped. In the reverse order, the backslash added
    /// in front of a quote would be doubled too, and the quote would end the literal after all. For
    /// example, a"b becomes a\"b.
    /// </summary>
    private static string EscapeKql(string value)
    {
        return (value ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"");
    }

    /// <summary>
    /// Queues one of five scene-wide actions and answers with the result of waiting on it. Callers
    /// need at least Administrator for the scene, and any other sceneAction value gets 501 before
    /// the body is read or anything is stored.
    /// </summary>
    [HttpPost]
    [Route("scenes/{id}/{sceneAction}")]
    public async Task<ContentResult> SceneAction([FromRoute] Guid id, [FromRoute] string sceneAction)
    {
        var userWeb = await WebAuthenticationHelper.GetCurrentUserAsync(_httpContext, _graphServiceClient);
        var roleBase = await userWeb.GetAccessRoleBySceneIdAsync(id);
        if (roleBase < RoleBasedAccessRole.Administrator)
        {
            return new ContentResult
            {
                Content = $"Access denied",
                StatusCode = (int)HttpStatusCode.Unauthorized
            };
        }

        // The action points at the scene through TargetId and records the caller's UPN as its
        // creator.
        var action = new Action
        {
            TargetId = id,
            CreatedFrom = (await WebAuthenticationHelper.GetCurrentUserAsync(_httpContext, _graphServiceClient)).Upn
        };

        // Matching ignores case, so "ProvideLogs" and "providelogs" select the same action type.
        switch (sceneAction.ToLower())
        {
            case "testserviceprincipal": action.Type = ActionType.SceneTestServicePrincipal; break;
            case "setallscenes": action.Type = ActionType.SceneSetAllScenes; break;
            case "scenestorerolebasedaccesses": action.Type = ActionType.SceneStoreRoleBasedAccesses; break;
            case "providelogs": action.Type = ActionType.HostRequestZipProvideLogs; break;
            case "securityupdate": action.Type = ActionType.SecurityUpdate; break;
            default:
                return new ContentResult
                {
                    Content = $"Not Implemented",
                    StatusCode = (int)HttpStatusCode.NotImplemented
                };
        }

        using var reader = new StreamReader(Request.Body);
        // The request body is stored unparsed as the action's configuration, and an empty body
        // gives an empty string.
        action.Configuration = await reader.ReadToEndAsync();

        // An action whose state is anything other than Waiting is stamped finished before it is
        // stored.
        if (action.State != ActionState.Waiting) { action.FinishedUtc = DateTime.UtcNow; }

        // The action must be stored before WaitForCompletion is called on it.
        await Repository.ActionSetOrUpdateAsync(action);

        var result = await WaitForCompletion(action);
        // After the wait, scenes are loaded again so that the AuthenticationScenes list reflects
        // what SceneSetAllScenes did.
        if (action.Type == ActionType.SceneSetAllScenes) { await AuthenticationEngine.SceneLoadAsync(false); }
        return result;
    }

    /// <summary>
    /// Returns every file-share automation record of the scene to callers with at least the Owner
    /// role. Otherwise it answers 401 with a null body.
    /// </summary>
    [HttpGet]
    [Route("AzResourceAutomation/scene/{id}/type/StorageAccountFileShare")]
    public async Task<List<AzResourceAutomation>> AzResourceAutomationsGet([FromRoute] Guid id)
    {
        var userWeb = await WebAuthenticationHelper.GetCurrentUserAsync(_httpContext, _graphServiceClient);
        var roleBase = await userWeb.GetAccessRoleBySceneIdAsync(id);
        if (roleBase < RoleBasedAccessRole.Owner)
        {
            HttpContext.Response.StatusCode = (int)System.Net.HttpStatusCode.Unauthorized;
            return null;
        }

        return await Repository.AzResourceAutomationsGetAsync(id, AzResourceAutomationType.StorageAccountFileShare);
    }

    [HttpGet]
    [Route("AzResourceAutomation/scene/{id}/type/StorageAccountFileShare/resourceId64/{resourceId64}")]
    public async Task<AzResourceAutomation> AzResourceAutomationByResourceIdGet([FromRoute] Guid id, string resourceId64)
    {
        var userWeb = await WebAuthenticationHelper.GetCurrentUserAsync(_httpContext, _graphServiceClient);
        var roleBase = await userWeb.GetAccessRoleBySceneIdAsync(id);
        if (roleBase < RoleBasedAccessRole.Owner)
        {
            HttpContext.Response.StatusCode = (int)HttpStatusCode.Unauthorized;
            return null;
        }

        // The route carries the resource id encoded, so the full ARM id with its slashes fits in
        // one route segment. Tools.DecodeFrom64 turns it back before the repository lookup.
        var resourceId = Tools.DecodeFrom64(resourceId64);
        var result = await Repository.AzResourceAutomationsGetAsync(id, AzResourceAutomationType.StorageAccountFileShare, resourceId);
        // A null result from the repository and an empty list both come back as null. When several
        // records match, only the first is returned.
        return result != null ? result.FirstOrDefault() : null;
    }


    /// <summary>
    /// Saves a file share's automation settings by queuing a SceneResourceSave action and waiting
    /// for it. Callers need at least Administrator.
    /// </summary>
    [HttpPost]
    [Route("AzResourceAutomation/scene/{id}/type/StorageAccountFileShare/resourceId64/{resourceId64}")]
    public async Task<ContentResult> AzResourceAutomationStoreConfigurationShare([FromRoute] Guid id, [FromRoute] string resourceId64)
    {
        var userWeb = await WebAuthenticationHelper.GetCurrentUserAsync(_httpContext, _graphServiceClient);
        var roleBase = await userWeb.GetAccessRoleBySceneIdAsync(id);
        if (roleBase < RoleBasedAccessRole.Administrator)
        {
            return new ContentResult
            {
                Content = $"Access denied",
                StatusCode = (int)HttpStatusCode.Unauthorized
            };
        }

        var action = new Action
        {
            Scene = id,
            CreatedFrom = (await WebAuthenticationHelper.GetCurrentUserAsync(_httpContext, _graphServiceClient)).Upn,
            ResourceId = Tools.DecodeFrom64(resourceId64),
            ResourceType = ResourceType.File
        };
        // The display name joins two segments, picked by position, from the decoded resource id.
        action.ResourceName = $"{Tools.Az.GetPartOfId(action.ResourceId, 8)}/{Tools.Az.GetPartOfId(action.ResourceId, 12)}";


        action.Type = ActionType.SceneResourceSave;

        using var reader = new StreamReader(Request.Body);
        // The body must be an AzResourceAutomation in JSON. ResourceId, Scene and Type are then
        // overwritten from the route, so the stored configuration always names the scene and
        // resource in the URL whatever the body says.
        var azResAut = JsonConvert.DeserializeObject<AzResourceAutomation>(await reader.ReadToEndAsync());
        azResAut.ResourceId = Tools.DecodeFrom64(resourceId64);
        azResAut.Scene = id;
        azResAut.Type = AzResourceAutomationType.StorageAccountFileShare;
        // The whole record is re-serialized into the action, so the configuration the action
        // carries includes the values set from the route.
        action.Configuration = JsonConvert.SerializeObject(azResAut);

        await Repository.ActionSetOrUpdateAsync(action);

        return await WaitForCompletion(action);
    }
}
