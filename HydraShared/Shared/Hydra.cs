using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace HydraShared
{
    public static partial class Hydra
    {
        const string Issue = "Start the portal: Hydra init, crypto keys, scenes and their encryption (AuthenticationEngine)";

        public static ILogger Logger { get; private set; }
        public static IConfiguration Configuration { get; private set; }

        public static void HydraClassInit(ILogger logger, object telemetry, IConfiguration configuration)
        {
            Logger = logger;
            Configuration = configuration;
            Config.LocalExchangePath = configuration["config:LocalExchangePath"] ?? AppContext.BaseDirectory;
        }

        public static Task<bool> IsUsVersion() => throw new NotImplementedException(Issue);
        public static Task<DateTime> InstallationDate() => throw new NotImplementedException(Issue);
    }
}
