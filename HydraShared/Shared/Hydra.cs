using HydraShared.Entities;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace HydraShared
{
    public static partial class Hydra
    {
        public static ILogger Logger { get; private set; }
        public static IConfiguration Configuration { get; private set; }

        public static void HydraClassInit(ILogger logger, object telemetry, IConfiguration configuration)
        {
            Logger = logger;
            Configuration = configuration;
            Config.LocalExchangePath = configuration["config:LocalExchangePath"] ?? AppContext.BaseDirectory;
        }

        /// <summary>
        /// True in the US government cloud: the sign-in instance is a .us host or the vault is a US government vault.
        /// </summary>
        public static Task<bool> IsUsVersion()
        {
            static bool HostEndsWith(string uri, string suffix) => Uri.TryCreate(uri, UriKind.Absolute, out var u) && u.Host.EndsWith(suffix);
            return Task.FromResult(HostEndsWith(Configuration["AzureAd:Instance"], ".us") || HostEndsWith(Configuration["config:KeyVaultUri"], ".vault.usgovcloudapi.net"));
        }

        /// <summary>Row id of the system state that keeps the installation date (not a <see cref="SystemStateType"/>).</summary>
        internal const string InstallationDateId = "InstallationDate";

        static DateTime? installationDate;

        /// <summary>When this installation was set up: stored in the database by the first call.</summary>
        public static async Task<DateTime> InstallationDate()
        {
            if (installationDate == null)
            {
                var state = await Repository.GetAsync<SystemState>(InstallationDateId);
                if (state == null)
                {
                    state = new SystemState { Store = DateTime.UtcNow.ToString("o") };
                    await Repository.StoreAsync(InstallationDateId, state);
                }
                installationDate = DateTime.Parse(state.Store, null, System.Globalization.DateTimeStyles.RoundtripKind);
            }
            return installationDate.Value;
        }
    }
}
