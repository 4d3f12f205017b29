using Azure.ResourceManager.Resources;
using Microsoft.Extensions.Logging;
using static HydraShared.AuthenticationEngine;

namespace HydraShared
{
    public static class AzureResources
    {
        const string Issue = "Azure access: AzureResources, ResourceGraphClass, AzureOps, Key Vault and the Resource Manager stand-in";

        public static Task<IEnumerable<AzResStorageAccountShareUsage>> GetStorageAccountShareUsagesAsync(List<Guid> sceneIds, object filter, bool b1, bool b2, ILogger logger) => throw new NotImplementedException(Issue);
        public static Task<bool> FileSharesOpenFileCloseAsync(Guid sceneId, string storageAccountResourceId, string share, List<AzureStorageFileHandle> handles, AuthenticationScene scene, ILogger logger) => throw new NotImplementedException(Issue);
        public static Task<IEnumerable<AzureStorageFileHandle>> FileSharesOpenFileGetListAsync(Guid sceneId, string storageAccountResourceId, string share, AuthenticationScene scene, ILogger logger) => throw new NotImplementedException(Issue);
        public static Task<IEnumerable<AzureStorageFileHandle>> FileSharesOpenFilesAsync(Guid sceneId, string storageAccountResourceId, string share, AuthenticationScene scene, ILogger logger) => throw new NotImplementedException(Issue);
        public static Task<bool> IsNativeScalingEnabledAsync(string hostPoolResourceId, AuthenticationScene scene, ILogger logger) => throw new NotImplementedException(Issue);
        public static Task<IEnumerable<RestAzureSubscription>> SubscriptionsListAsync(AuthenticationScene scene, ILogger logger) => throw new NotImplementedException(Issue);
        public static Task<IEnumerable<SubRegions>> LocationsAsync(string subscriptionId, AuthenticationScene scene, ILogger logger) => throw new NotImplementedException(Issue);
        public static Task<IEnumerable<VmSize>> VmSizesAsync(AuthenticationScene scene, ILogger logger) => throw new NotImplementedException(Issue);
        public static Task<List<VmSize>> VmSizesAsync(string subscriptionId, string location, AuthenticationScene scene, ILogger logger) => throw new NotImplementedException(Issue);
        public static Task<IEnumerable<GeneralResourceClassSimple>> GetResourceGroupsNameAndIdOnlyAsync(SubscriptionResource subscription) => throw new NotImplementedException(Issue);
    }
}
