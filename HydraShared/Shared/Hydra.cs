using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace HydraShared
{
    public static class Hydra
    {
        const string Issue = "Start the portal: Hydra init, crypto keys, scenes and their encryption (AuthenticationEngine)";

        public static void HydraClassInit(ILogger logger, object telemetry, IConfiguration configuration) => throw new NotImplementedException(Issue);
        public static Task InitializeDatabaseConnectionAndLogAnalyticsAsync() => throw new NotImplementedException("Repository: store and query every entity in a SQLite database");
        public static Task<bool> IsUsVersion() => throw new NotImplementedException(Issue);
        public static Task<DateTime> InstallationDate() => throw new NotImplementedException(Issue);
    }
}
