/*
 * Reads Azure resources with each scene's resource application. ArmRequest sends raw GETs through
 * the scene's ArmClient pipeline and pages through list results. The static lookups turn that JSON
 * into the DTOs. The file share calls first read the storage account's file endpoint through
 * Resource Manager, then reach the share with the same credential. Subscriptions, locations and
 * resource groups come from the SDK's typed collections instead.
 */
using Azure;
using Azure.Core;
using Azure.ResourceManager;
using Azure.ResourceManager.Resources;
using Azure.Storage.Files.Shares;
using Azure.Storage.Files.Shares.Models;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;
using static HydraShared.AuthenticationEngine;

namespace HydraShared
{
    /// <summary>
    /// Resource Manager and storage lookups with a scene's credentials. A null scene (disabled or
    /// unknown) finds nothing.
    /// </summary>
    public static class AzureResources
    {
        /// <summary>
        /// These api-version values are appended to each raw request path, and the JSON property
        /// names read below follow the response shape of these versions.
        /// </summary>
        const string ComputeApi = "2024-07-01";
        const string StorageApi = "2023-05-01";
        const string DesktopVirtualizationApi = "2024-04-03";

        /// <summary>The region whose VM sizes are offered when the caller names none.</summary>
        const string DefaultLocation = "westeurope";

        /// <summary>
        /// The file shares of all storage accounts in the subscriptions of the given enabled scenes,
        /// one after the other (storage throttles parallel calls per client address). The portal
        /// passes filter null and b1 false (no filter); withUsage asks each share for its usage.
        /// </summary>
        public static async Task<IEnumerable<AzResStorageAccountShareUsage>> GetStorageAccountShareUsagesAsync(List<Guid> sceneIds, object filter, bool b1, bool withUsage, ILogger logger)
        {
            var usages = new List<AzResStorageAccountShareUsage>();
            // A scene must be both enabled and listed in sceneIds. An id without an enabled scene
            // is skipped, and a duplicate id does not repeat a scene, because each scene is
            // visited once.
            foreach (var scene in AuthenticationScenes.Where(n => n.Enabled && sceneIds.Contains(n.Id)))
            {
                var arm = await scene.GetAzResArmClientAsync();
                await foreach (var subscription in arm.GetSubscriptions().GetAllAsync())
                {
                    // One paged list of storage accounts per subscription, then one paged list of
                    // the default file service's shares per account.
                    foreach (var account in await ArmRequest.ListAsync(arm, $"{subscription.Id}/providers/Microsoft.Storage/storageAccounts?api-version={StorageApi}"))
                    {
                        foreach (var share in await ArmRequest.ListAsync(arm, $"{account["id"]}/fileServices/default/shares?api-version={StorageApi}"))
                        {
                            // Without withUsage, the share item from the list is used as it is.
                            // With it, one extra GET per share with $expand=stats supplies
                            // shareUsageBytes. A missing property or value falls back to 0; for
                            // example, a list item without shareUsageBytes gives UsageBytes 0.
                            var properties = (withUsage ? await ArmRequest.GetAsync(arm, $"{share["id"]}?api-version={StorageApi}&$expand=stats") : share)["properties"];
                            usages.Add(new AzResStorageAccountShareUsage
                            {
                                SceneId = scene.Id,
                                StorageAccountResourceId = (string)account["id"],
                                ShareName = (string)share["name"],
                                QuotaGb = (int?)properties?["shareQuota"] ?? 0,
                                UsageBytes = (long?)properties?["shareUsageBytes"] ?? 0
                            });
                        }
                    }
                }
            }
            return usages;
        }

        /// <summary>Force-closes the given handles; false when the file service refused one.</summary>
        public static async Task<bool> FileSharesOpenFileCloseAsync(Guid sceneId, string storageAccountResourceId, string share, List<AzureStorageFileHandle> handles, AuthenticationScene scene, ILogger logger)
        {
            var client = await ShareClientAsync(storageAccountResourceId, share, scene);
            // The endpoint lookup above sits outside the try, so a RequestFailedException from it
            // reaches the caller instead of returning false.
            try
            {
                // Handles are closed one by one in list order. A refused handle ends the loop:
                // earlier handles stay closed and later ones are not tried.
                foreach (var handle in handles)
                {
                    // A handle with a null Path is closed through the share's root directory
                    // client.
                    await client.GetDirectoryClient(handle.Path ?? "").ForceCloseHandleAsync(handle.HandleId);
                }
                return true;
            }
            catch (RequestFailedException e)
            {
                logger.LogWarning(e, $"Closing handles on {storageAccountResourceId}/{share} failed: {e.Message}");
                return false;
            }
        }

        /// <summary>The open handles on the share (all directories and files).</summary>
        public static async Task<IEnumerable<AzureStorageFileHandle>> FileSharesOpenFileGetListAsync(Guid sceneId, string storageAccountResourceId, string share, AuthenticationScene scene, ILogger logger)
        {
            var client = await ShareClientAsync(storageAccountResourceId, share, scene);
            var handles = new List<AzureStorageFileHandle>();
            // recursive: true walks the whole share from its root, and the SDK fetches further
            // pages as the loop advances.
            await foreach (var handle in client.GetRootDirectoryClient().GetHandlesAsync(recursive: true))
            {
                // HandleId and Path are the two fields FileSharesOpenFileCloseAsync reads to close
                // the handle again.
                handles.Add(new AzureStorageFileHandle { HandleId = handle.HandleId, Path = handle.Path, ClientIp = handle.ClientIp, ClientName = handle.ClientName, OpenedOn = handle.OpenedOn });
            }
            return handles;
        }

        public static Task<IEnumerable<AzureStorageFileHandle>> FileSharesOpenFilesAsync(Guid sceneId, string storageAccountResourceId, string share, AuthenticationScene scene, ILogger logger)
        {
            // Returns the same task as FileSharesOpenFileGetListAsync, without awaiting it.
            return FileSharesOpenFileGetListAsync(sceneId, storageAccountResourceId, share, scene, logger);
        }

        /// <summary>True when a scaling plan of the host pool's subscription references the pool and is enabled for it.</summary>
        public static async Task<bool> IsNativeScalingEnabledAsync(string hostPoolResourceId, AuthenticationScene scene, ILogger logger)
        {
            if (scene == null) return false;
            var arm = await scene.GetAzResArmClientAsync();
            // The subscription comes from the host pool's resource id, so only scaling plans in
            // the pool's own subscription are searched.
            var plans = await ArmRequest.ListAsync(arm, $"/subscriptions/{Tools.Az.GetSubscriptionFromId(hostPoolResourceId)}/providers/Microsoft.DesktopVirtualization/scalingPlans?api-version={DesktopVirtualizationApi}");
            // A plan without properties or hostPoolReferences contributes nothing. A reference
            // counts only when hostPoolArmPath equals the pool id, ignoring case, and
            // scalingPlanEnabled is true, so a missing flag reads as disabled.
            return plans.SelectMany(p => p["properties"]?["hostPoolReferences"]?.Children() ?? Enumerable.Empty<JToken>())
                .Any(r => string.Equals((string)r["hostPoolArmPath"], hostPoolResourceId, StringComparison.OrdinalIgnoreCase) && (bool?)r["scalingPlanEnabled"] == true);
        }

        public static async Task<IEnumerable<RestAzureSubscription>> SubscriptionsListAsync(AuthenticationScene scene, ILogger logger)
        {
            var subscriptions = new List<RestAzureSubscription>();
            // A null scene gives an empty list, not null.
            if (scene == null) return subscriptions;
            var arm = await scene.GetAzResArmClientAsync();
            // Every subscription the scene's credential can see, across pages. TenantId and State
            // stay null when the SDK leaves them unset.
            await foreach (var s in arm.GetSubscriptions().GetAllAsync())
            {
                subscriptions.Add(new RestAzureSubscription { Id = s.Data.Id, SubscriptionId = s.Data.SubscriptionId, TenantId = s.Data.TenantId?.ToString(), DisplayName = s.Data.DisplayName, State = s.Data.State?.ToString() });
            }
            return subscriptions;
        }

        public static async Task<IEnumerable<SubRegions>> LocationsAsync(string subscriptionId, AuthenticationScene scene, ILogger logger)
        {
            var regions = new List<SubRegions>();
            if (scene == null) return regions;
            var arm = await scene.GetAzResArmClientAsync();
            // subscriptionId is the bare id, which is turned into its /subscriptions/{id} resource
            // identifier.
            await foreach (var location in arm.GetSubscriptionResource(SubscriptionResource.CreateResourceIdentifier(subscriptionId)).GetLocationsAsync())
            {
                regions.Add(new SubRegions { Name = location.Name, DisplayName = location.DisplayName, RegionalDisplayName = location.RegionalDisplayName });
            }
            return regions;
        }

        /// <summary>The VM sizes of the scene's default subscription in <see cref="DefaultLocation"/>.</summary>
        public static async Task<IEnumerable<VmSize>> VmSizesAsync(AuthenticationScene scene, ILogger logger)
        {
            if (scene == null) return new List<VmSize>();
            // Only the ArmClient's default subscription is used, so a scene with several
            // subscriptions gets the sizes of that one alone.
            var subscription = await (await scene.GetAzResArmClientAsync()).GetDefaultSubscriptionAsync();
            return await VmSizesAsync(subscription.Data.SubscriptionId, DefaultLocation, scene, logger);
        }

        public static async Task<List<VmSize>> VmSizesAsync(string subscriptionId, string location, AuthenticationScene scene, ILogger logger)
        {
            if (scene == null) return new List<VmSize>();
            var arm = await scene.GetAzResArmClientAsync();
            // location must be a region name as Resource Manager expects it, such as the Name
            // returned by LocationsAsync.
            var sizes = await ArmRequest.ListAsync(arm, $"/subscriptions/{subscriptionId}/providers/Microsoft.Compute/locations/{location}/vmSizes?api-version={ComputeApi}");
            // ToObject fills name, numberOfCores and memoryInMB from the matching JSON properties.
            // Sort has no matching property and stays null.
            return sizes.Select(n => n.ToObject<VmSize>()).ToList();
        }

        public static async Task<IEnumerable<GeneralResourceClassSimple>> GetResourceGroupsNameAndIdOnlyAsync(SubscriptionResource subscription)
        {
            var groups = new List<GeneralResourceClassSimple>();
            await foreach (var group in subscription.GetResourceGroups().GetAllAsync())
            {
                // Only Id and Name are filled; Type and Description stay null.
                groups.Add(new GeneralResourceClassSimple { Id = group.Id, Name = group.Data.Name });
            }
            return groups;
        }

        /// <summary>
        /// A client for the share on the storage account's file endpoint, signed in as the scene's
        /// resource application with the backup intent that handle operations need.
        /// </summary>
        static async Task<ShareClient> ShareClientAsync(string storageAccountResourceId, string share, AuthenticationScene scene)
        {
            // A missing or unreadable storage account throws RequestFailedException here, before
            // any share call.
            var account = await ArmRequest.GetAsync(await scene.GetAzResArmClientAsync(), $"{storageAccountResourceId}?api-version={StorageApi}");
            var fileEndpoint = new Uri((string)account["properties"]["primaryEndpoints"]["file"]);
            // The share name is resolved as a relative URI against the file endpoint.
            return new ShareClient(new Uri(fileEndpoint, share), scene.GetResCredential(), new ShareClientOptions { ShareTokenIntent = ShareTokenIntent.Backup });
        }
    }

    /// <summary>
    /// Resource Manager requests that no referenced SDK package models (VM sizes, scaling plans,
    /// storage, role assignments), sent through the ArmClient's own pipeline: its endpoint,
    /// credential and retries.
    /// </summary>
    internal class ArmRequest : ArmResource
    {
        /// <summary>
        /// The instance is rooted at ResourceIdentifier.Root and serves only to carry the
        /// ArmClient's Pipeline and Endpoint. Request paths are not relative to any resource.
        /// </summary>
        ArmRequest(ArmClient client) : base(client, ResourceIdentifier.Root)
        {
        }

        /// <summary>GET of a path with its api-version, e.g. "/subscriptions/{id}/...?api-version=...".</summary>
        public static Task<JObject> GetAsync(ArmClient client, string path)
        {
            // One request. The path must already carry its api-version.
            return new ArmRequest(client).SendAsync(path);
        }

        /// <summary>The "value" items of a list, following its nextLink pages.</summary>
        public static async Task<List<JObject>> ListAsync(ArmClient client, string path)
        {
            // One ArmRequest serves all pages of the list.
            var request = new ArmRequest(client);
            var items = new List<JObject>();
            // The first path is relative to the endpoint, and each nextLink is absolute. The loop
            // stops at the first page without nextLink.
            for (var next = path; next != null;)
            {
                var page = await request.SendAsync(next);
                // Children<JObject> keeps only the object items of value.
                items.AddRange(page["value"].Children<JObject>());
                next = (string)page["nextLink"];
            }
            return items;
        }

        async Task<JObject> SendAsync(string pathOrLink)
        {
            var message = Pipeline.CreateMessage();
            message.Request.Method = RequestMethod.Get;
            // Reset replaces the whole request URI. A relative path resolves against the
            // ArmClient's endpoint, while an absolute nextLink stays as given.
            message.Request.Uri.Reset(new Uri(Endpoint, pathOrLink));
            // The pipeline adds the bearer token and retries, but an error status does not throw
            // here, so it is checked below.
            await Pipeline.SendAsync(message, default);
            if (message.Response.IsError)
            {
                throw new RequestFailedException(message.Response);
            }
            // The whole response body must parse as one JSON object.
            return JObject.Parse(message.Response.Content.ToString());
        }
    }
}
