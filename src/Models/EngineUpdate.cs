
/*
 * Carries a running version, a current version and an update message.
 */
namespace Portal.Models
{
    public class EngineUpdate
    {
        public string RunningVersion { get; set; }
        public string CurrentVersion { get; set; }

        public string UpdateMessage { get; set; }
    }
}
