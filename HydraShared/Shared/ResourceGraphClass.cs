using Microsoft.Extensions.Logging;
using static HydraShared.AuthenticationEngine;

namespace HydraShared
{
    /// <summary>
    /// Runs Resource Graph queries with a scene's credentials.
    /// </summary>
    public class ResourceGraphClass
    {
        const string Issue = "Azure access: AzureResources, ResourceGraphClass, AzureOps, Key Vault and the Resource Manager stand-in";

        public IEnumerable<VmShortInfoClass> VmShortInfo { get; set; }

        public ResourceGraphClass(AuthenticationScene scene, ILogger logger, object subscriptions = null) => throw new NotImplementedException(Issue);

        public Task<List<T>> QueryResourceGraph<T>(string kql) => throw new NotImplementedException(Issue);
        public Task<IEnumerable<VmImagingInfoClass>> GetVmForImagingInfo() => throw new NotImplementedException(Issue);
        public Task GetVmInfo(object filter) => throw new NotImplementedException(Issue);

        public class VmImagingInfoClass
        {
            public string VmResourceId { get; set; }
            public string Name { get; set; }
        }

        public class VmShortInfoClass
        {
            public string VmResourceId { get; set; }
            public string VmSize { get; set; }
            public double? OsDiskSizeGb { get; set; }
        }
    }
}
