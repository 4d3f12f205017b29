/*
 * Plain data carriers passed between the Azure lookups and their callers. Each holds only get/set
 * properties with no behavior. AzureResources fills several of them from Resource Manager JSON,
 * the storage SDK and SDK subscription and location models.
 */
namespace HydraShared
{
    public class SessionHostAdvanced
    {
        public Websockets.DeviceInformation Info { get; set; }
    }

    public class UserSessionAdvanced
    {
        public string VmResourceId { get; set; }
    }

    /// <summary>
    /// Id holds a full resource id as text. Which of the four fields are filled depends on the
    /// producer.
    /// </summary>
    public class GeneralResourceClassSimple
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Type { get; set; }
        public string Description { get; set; }
    }

    public class GeneralResourceClassWithLocation
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Type { get; set; }
        public string Location { get; set; }
    }

    public class AvdResourcesForCreation
    {
        /// <summary>
        /// Both lists start empty, so callers can add to them without a null check.
        /// </summary>
        public List<AzResourceIdNameDesc> Subscriptions { get; set; } = new List<AzResourceIdNameDesc>();
        public List<AzResourceIdNameDesc> LogAnalyticsWorkspaces { get; set; } = new List<AzResourceIdNameDesc>();
    }

    public class AzResourceIdNameDesc
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Location { get; set; }
    }

    public class AzResResourceGroups
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string SubscriptionId { get; set; }
        public string SubscriptionName { get; set; }
    }

    public class AzResGalleryImages
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string SubscriptionId { get; set; }
        public string SubscriptionName { get; set; }
        public string HyperV { get; set; }
    }

    public class AzResCustomLocations
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string DisplayName { get; set; }
        public string HostResourceId { get; set; }
        public string NameSpace { get; set; }
    }

    public class RestAzureSubscription
    {
        public string Id { get; set; }
        public string SubscriptionId { get; set; }
        public string TenantId { get; set; }
        public string DisplayName { get; set; }
        public string State { get; set; }
    }

    public class SubRegions
    {
        public string Name { get; set; }
        public string DisplayName { get; set; }
        public string RegionalDisplayName { get; set; }
    }

    public class VmSize
    {
        /// <summary>
        /// These names match the JSON of the Compute vmSizes list that VmSizesAsync maps with
        /// ToObject. memoryInMB is in megabytes, so 8192 means 8 GiB.
        /// </summary>
        public string name { get; set; }
        public int numberOfCores { get; set; }
        public int memoryInMB { get; set; }
        /// <summary>
        /// Sort has no source property in that JSON and is never filled by VmSizesAsync.
        /// </summary>
        public string Sort { get; set; }
    }

    public class AzResStorageAccountShareUsage
    {
        public Guid SceneId { get; set; }
        public string StorageAccountResourceId { get; set; }
        public string ShareName { get; set; }
        /// <summary>
        /// The units differ: UsageBytes counts bytes and QuotaGb the quota in gigabytes, so
        /// 5368709120 bytes (5 × 1024³) fill a quota of 5. Both are 0 when the source gave no
        /// value.
        /// </summary>
        public long UsageBytes { get; set; }
        public int QuotaGb { get; set; }
    }

    public class AzureStorageFileHandle
    {
        /// <summary>
        /// HandleId and Path are needed to close the handle; a null Path means the root directory.
        /// </summary>
        public string HandleId { get; set; }
        public string Path { get; set; }
        public string ClientIp { get; set; }
        public string ClientName { get; set; }
        /// <summary>
        /// Null when the service did not report when the handle was opened.
        /// </summary>
        public DateTimeOffset? OpenedOn { get; set; }
    }

    public class AzResourceAutomationVmImageCreation : JsonSection
    {
        public Guid TemplateId { get; set; }
        public string TemplateName { get; set; }
        public Guid SceneId { get; set; }
        public string SceneName { get; set; }
        public string VmResourceId { get; set; }
        public string ServiceDomainPwEncrypted { get; set; }
        /// <summary>
        /// Both times are null until set.
        /// </summary>
        public DateTime? LastRunTime { get; set; }
        public DateTime? NextRunTime { get; set; }
        /// <summary>
        /// TemplateSchedule starts as an empty instance, so Enabled reads false unless set.
        /// </summary>
        public TemplateScheduleClass TemplateSchedule { get; set; } = new TemplateScheduleClass();

        public class TemplateScheduleClass : JsonSection
        {
            public bool Enabled { get; set; }
        }
    }
}
