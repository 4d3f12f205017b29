/*
 * Carries the lists of selectable resources for a rollout. They include images, image versions,
 * resource groups, availability sets, workspaces, data collection rules, security groups, load
 * balancer pools, encryption sets, key vaults and VM sizes. Every list starts empty rather than
 * null, so a view can enumerate any of them without a null check even when nothing was loaded for
 * that kind.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using HydraShared;

namespace Portal.Models
{
    public class ViewRolloutResources
    {
        /// <summary>
        /// Every list except VmSizes uses GeneralResourceClassSimple as its item type.
        /// </summary>
        public List<GeneralResourceClassSimple> Images { get; set; } = new List<GeneralResourceClassSimple>();
        public List<GeneralResourceClassSimple> HciImages { get; set; } = new List<GeneralResourceClassSimple>();
        public List<GeneralResourceClassSimple> HciMarketPlaceImages { get; set; } = new List<GeneralResourceClassSimple>();

        public List<GeneralResourceClassSimple> ImagesFromVm { get; set; } =new List<GeneralResourceClassSimple>();
        
        public List<GeneralResourceClassSimple> ImageVersions { get; set; } = new List<GeneralResourceClassSimple>();
        public List<GeneralResourceClassSimple> ResourceGroups { get; set; } =new List<GeneralResourceClassSimple>();
        public List<GeneralResourceClassSimple> AvailabilitySets { get; set; } = new List<GeneralResourceClassSimple>();
        public List<GeneralResourceClassSimple> LogAnalyticsWorkspaces { get; set; } =new List<GeneralResourceClassSimple>();
        public List<GeneralResourceClassSimple> DataCollectionRules { get; set; } =new List<GeneralResourceClassSimple>();
        public List<GeneralResourceClassSimple> Asgs { get; set; } =new List<GeneralResourceClassSimple>();
        public List<GeneralResourceClassSimple> Nsgs { get; set; } =new List<GeneralResourceClassSimple>();
        public List<GeneralResourceClassSimple> Pxms { get; set; }=new List<GeneralResourceClassSimple>();
        public List<GeneralResourceClassSimple> LoadBalancerPools { get; set; } =new List<GeneralResourceClassSimple>();
        public List<GeneralResourceClassSimple> DiskEncryptionSets { get; set; } =new List<GeneralResourceClassSimple>();

        public List<GeneralResourceClassSimple> KeyVaults { get; set; } =new List<GeneralResourceClassSimple>();

        public List<VmSizeResource> VmSizes { get; set; } =new List<VmSizeResource>();

        /// <summary>
        /// One VM size option, with its family, core count and memory in whole gigabytes.
        /// </summary>
        public class VmSizeResource
        {
            public string Id { get; set; }
            public string Family { get; set; }
            public string Name { get; set; }
            public int Cores { get; set; }
            public int MemoryGb { get; set; }
        }
    }
}
