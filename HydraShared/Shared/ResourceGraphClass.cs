using Azure.ResourceManager.Resources;
using Azure.ResourceManager.ResourceGraph;
using Azure.ResourceManager.ResourceGraph.Models;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;
using static HydraShared.AuthenticationEngine;

namespace HydraShared
{
    /// <summary>
    /// Runs Resource Graph queries over the subscriptions of a scene, with its credentials. A null
    /// scene (disabled or unknown) answers every query with an empty list.
    /// </summary>
    public class ResourceGraphClass
    {
        readonly AuthenticationScene scene;
        readonly ILogger logger;

        public IEnumerable<VmShortInfoClass> VmShortInfo { get; set; } = new List<VmShortInfoClass>();

        /// <param name="subscriptions">Not used: the portal passes null, and the scene's subscriptions are queried.</param>
        public ResourceGraphClass(AuthenticationScene scene, ILogger logger, object subscriptions = null)
        {
            this.scene = scene;
            this.logger = logger;
        }

        /// <summary>The rows of the query (JSON objects) as T, columns matched to properties by name.</summary>
        public async Task<List<T>> QueryResourceGraph<T>(string kql)
        {
            var rows = new List<T>();
            if (scene == null) return rows;
            var arm = await scene.GetAzResArmClientAsync();
            var content = new ResourceQueryContent(kql) { Options = new ResourceQueryRequestOptions { ResultFormat = ResultFormat.ObjectArray } };
            await foreach (var subscription in arm.GetSubscriptions().GetAllAsync())
            {
                content.Subscriptions.Add(subscription.Data.SubscriptionId);
            }
            TenantResource tenant = null;
            await foreach (var t in arm.GetTenants().GetAllAsync())
            {
                tenant ??= t;
            }
            do
            {
                var result = (await tenant.GetResourcesAsync(content)).Value;
                rows.AddRange(JArray.Parse(result.Data.ToString()).ToObject<List<T>>());
                content.Options.SkipToken = result.SkipToken;
            } while (content.Options.SkipToken != null);
            logger.LogDebug($"Resource Graph: {rows.Count} rows of {typeof(T).Name} for scene {scene.DisplayName}");
            return rows;
        }

        /// <summary>The scene's virtual machines, the sources an image can be captured from.</summary>
        public async Task<IEnumerable<VmImagingInfoClass>> GetVmForImagingInfo()
        {
            return await QueryResourceGraph<VmImagingInfoClass>(@"resources
| where type =~ ""microsoft.compute/virtualmachines""
| project VmResourceId=id, Name=name, ResourceGroup=resourceGroup, SubscriptionId=subscriptionId, Location=location, VmSize=tostring(properties.hardwareProfile.vmSize)
| order by Name asc");
        }

        /// <summary>Fills <see cref="VmShortInfo"/> with the size and OS disk size of the scene's VMs.</summary>
        public async Task GetVmInfo(object filter)
        {
            VmShortInfo = await QueryResourceGraph<VmShortInfoClass>(@"resources
| where type =~ ""microsoft.compute/virtualmachines""
| project VmResourceId=id, VmSize=tostring(properties.hardwareProfile.vmSize), OsDiskSizeGb=toint(properties.storageProfile.osDisk.diskSizeGB)");
        }

        public class VmImagingInfoClass
        {
            public string VmResourceId { get; set; }
            public string Name { get; set; }
            public string ResourceGroup { get; set; }
            public string SubscriptionId { get; set; }
            public string Location { get; set; }
            public string VmSize { get; set; }
        }

        public class VmShortInfoClass
        {
            public string VmResourceId { get; set; }
            public string VmSize { get; set; }
            public double? OsDiskSizeGb { get; set; }
        }
    }
}
