namespace HydraShared
{
    /// <summary>
    /// The settings of one host pool, stored as JSON in HostPoolEntity.Configuration. Each section
    /// is replaced whole by its settings job.
    /// </summary>
    public class HostPoolConfiguration
    {
        public RolloutClass RolloutConfiguration { get; set; }
        public SharedClass Shared { get; set; }
        public VdiClass Vdi { get; set; }
        public BaseClass Base { get; set; }
        public SessionHostOsConfigurationClass SessionHostOsConfiguration { get; set; }
        public Dictionary<string, string> DeploymentTags { get; set; }
        public AutoLogoffClass AutoLogoff { get; set; }
        public ScriptCollectionClass ScriptCollection { get; set; }
        public AutoHealthClass AutoHealth { get; set; }

        public class SharedClass
        {
            public AutoScaleClass AutoScale { get; set; }

            public class AutoScaleClass : JsonSection { }
        }

        public class VdiClass
        {
            public AutoScaleVdi AutoScale { get; set; }

            public class AutoScaleVdi : JsonSection { }
        }

        public class BaseClass : JsonSection
        {
            public string ServiceDomainPwEncrypted { get; set; }
            public Guid OnDeleteScriptOrScriptCollectionId { get; set; }
        }

        public class SessionHostOsConfigurationClass : JsonSection { }

        public class AutoLogoffClass : JsonSection { }

        public class AutoHealthClass : JsonSection { }

        public class ScriptCollectionClass : JsonSection
        {
            public List<ScriptCollectionScheduleClass> Schedules { get; set; }

            public class ScriptCollectionScheduleClass : JsonSection
            {
                public Guid ScriptOrScriptCollectionId { get; set; }
            }
        }
    }

    /// <summary>
    /// How new session hosts of a pool are deployed. The passwords are stored encrypted with the
    /// scene's key.
    /// </summary>
    public class RolloutClass : JsonSection
    {
        public string ImageResourceId { get; set; }
        public string SubNetResourceId { get; set; }
        public string LocalPwEncrypted { get; set; }
        public string JoinDomainPwEncrypted { get; set; }
        public Guid OptRunScriptCollectionAfterDeployment { get; set; }
    }

    public class HostPoolOverview
    {
        public Guid Id { get; set; }
        public Guid Scene { get; set; }
        public string ResourceId { get; set; }
        public string Name { get; set; }
        public HostPoolConfiguration Configuration { get; set; }
    }

    /// <summary>Counts of one host pool's hosts and sessions by state.</summary>
    public class HostPoolStatisticDetail
    {
        public string Name { get; set; }
        public int Count { get; set; }
    }
}
