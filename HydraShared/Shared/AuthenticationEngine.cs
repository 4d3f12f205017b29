using System.Security.Cryptography;
using System.Text;
using AutoMapper;
using Azure.Core;
using Azure.Identity;
using Azure.ResourceManager;
using HydraShared.Entities;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace HydraShared
{
    public static class AuthenticationEngine
    {
        /// <summary>How long a cached scene list serves <see cref="SceneLoadAsync"/> calls that allow the cache.</summary>
        static readonly TimeSpan SceneCacheTime = TimeSpan.FromMinutes(5);

        static ILogger logger;
        static IMapper mapper;
        static IConfiguration configuration;
        static byte[] cryptoKey;
        static bool runningFromPortal;
        static DateTime scenesLoadedUtc = DateTime.MinValue;
        static readonly SemaphoreSlim webSocketKeyLock = new(1, 1);

        public static List<AuthenticationScene> AuthenticationScenes { get; set; } = new List<AuthenticationScene>();

        public static void Initialize(ILogger logger, IMapper mapper, IConfiguration configuration)
        {
            AuthenticationEngine.logger = logger;
            AuthenticationEngine.mapper = mapper;
            AuthenticationEngine.configuration = configuration;
        }

        /// <summary>Marks this process as the portal, which caches the scene list.</summary>
        public static void RunningFromPortal() => runningFromPortal = true;

        /// <summary>
        /// Takes the base64 Hydra-CryptoKey from the configuration for every scene, loaded or loaded later.
        /// </summary>
        public static Task SetAllCryptoKeys()
        {
            cryptoKey = Convert.FromBase64String(configuration["Hydra-CryptoKey"]);
            foreach (var scene in AuthenticationScenes) scene.CryptoKey = cryptoKey;
            return Task.CompletedTask;
        }

        /// <summary>
        /// Reloads <see cref="AuthenticationScenes"/> from all scenes in the repository. In the portal,
        /// <paramref name="useCache"/> (the default) keeps a list loaded less than five minutes ago;
        /// false reloads now (at start, and after the scenes were changed).
        /// </summary>
        public static async Task SceneLoadAsync(bool useCache = true)
        {
            if (useCache && runningFromPortal && AuthenticationScenes.Count > 0 && DateTime.UtcNow - scenesLoadedUtc < SceneCacheTime) return;
            var scenes = new List<AuthenticationScene>();
            foreach (var scene in await Repository.ScenesGetAsync(true))
            {
                var auth = mapper.Map<AuthenticationScene>(scene);
                auth.Scene = scene;
                scenes.Add(auth);
            }
            AuthenticationScenes = scenes;
            scenesLoadedUtc = DateTime.UtcNow;
            logger?.LogInformation($"Scenes loaded: {scenes.Count}");
        }

        /// <summary>
        /// The key agents present on /ws: the NotifcationsKey system state, created once.
        /// </summary>
        public static async Task<string> GetWebSocketKeyAsync()
        {
            await webSocketKeyLock.WaitAsync();
            try
            {
                var state = await Repository.SystemStateGetAsync(SystemStateType.NotifcationsKey);
                if (string.IsNullOrEmpty(state?.Store))
                {
                    state = new SystemState { Id = SystemStateType.NotifcationsKey, Store = Tools.RandomString(64) };
                    await Repository.SystemStateSetOrUpdateAsync(state);
                }
                return state.Store;
            }
            finally
            {
                webSocketKeyLock.Release();
            }
        }

        /// <summary>
        /// The Resource Manager endpoint (config:ResourceManagerEndpoint, public cloud by default).
        /// </summary>
        internal static Uri ResourceManagerEndpoint => new Uri(configuration?["config:ResourceManagerEndpoint"] ?? "https://management.azure.com/");

        /// <summary>
        /// ArmClient options for <see cref="ResourceManagerEndpoint"/>, the endpoint being its audience (as in the public cloud).
        /// </summary>
        public static ArmClientOptions ArmOptions() => new ArmClientOptions
        {
            Environment = new ArmEnvironment(ResourceManagerEndpoint, ResourceManagerEndpoint.ToString())
        };

        /// <summary>
        /// A scene with what is needed to act in its tenants.
        /// </summary>
        public class AuthenticationScene
        {
            public Guid Id { get; set; }
            public string DisplayName { get; set; }
            public bool Enabled { get; set; }
            public Guid AadTenantId { get; set; }
            public Guid AadApplicationId { get; set; }
            public Guid ResTenantId { get; set; }
            public Guid ResApplicationId { get; set; }
            public Guid ResApplication2Id { get; set; }
            public Guid ResApplication3Id { get; set; }
            public Guid ResApplication4Id { get; set; }
            public Guid ResApplication5Id { get; set; }
            public string ResApplicationSecret { get; set; }
            public Entities.Scene Scene { get; set; }

            internal byte[] CryptoKey = cryptoKey;

            /// <summary>
            /// AES-GCM with a random nonce: base64 of nonce, cipher text and tag. Null or empty stays as is,
            /// so an unset password stays unset and is not taken as plain text again.
            /// </summary>
            public string EncryptString(string value)
            {
                if (string.IsNullOrEmpty(value)) return value;
                var plain = Encoding.UTF8.GetBytes(value);
                var data = new byte[12 + plain.Length + 16];
                var nonce = data.AsSpan(0, 12);
                RandomNumberGenerator.Fill(nonce);
                using var aes = new AesGcm(CryptoKey, 16);
                aes.Encrypt(nonce, plain, data.AsSpan(12, plain.Length), data.AsSpan(12 + plain.Length));
                return Convert.ToBase64String(data);
            }

            /// <summary>
            /// The plain text, or "" for anything that does not decrypt with this scene's key (plain text included).
            /// </summary>
            public string DecryptString(string value)
            {
                try
                {
                    var data = Convert.FromBase64String(value);
                    var plain = new byte[data.Length - 28];
                    using var aes = new AesGcm(CryptoKey, 16);
                    aes.Decrypt(data.AsSpan(0, 12), data.AsSpan(12, plain.Length), data.AsSpan(12 + plain.Length), plain);
                    return Encoding.UTF8.GetString(plain);
                }
                catch (Exception)
                {
                    return "";
                }
            }

            /// <summary>
            /// The resource application's credential: its tenant, id and decrypted secret, signed in at AzureAd:Instance.
            /// </summary>
            internal TokenCredential GetResCredential()
            {
                return new ClientSecretCredential(ResTenantId.ToString(), ResApplicationId.ToString(), DecryptString(ResApplicationSecret), new ClientSecretCredentialOptions
                {
                    AuthorityHost = configuration?["AzureAd:Instance"] is { } instance ? new Uri(instance) : AzureAuthorityHosts.AzurePublicCloud,
                    DisableInstanceDiscovery = true
                });
            }

            public Task<ArmClient> GetAzResArmClientAsync()
            {
                return Task.FromResult(new ArmClient(GetResCredential(), null, ArmOptions()));
            }
        }
    }
}
