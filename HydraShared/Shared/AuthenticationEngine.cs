using AutoMapper;
using Azure.ResourceManager;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace HydraShared
{
    public static class AuthenticationEngine
    {
        const string Issue = "Start the portal: Hydra init, crypto keys, scenes and their encryption (AuthenticationEngine)";

        public static List<AuthenticationScene> AuthenticationScenes { get; set; } = new List<AuthenticationScene>();

        public static void Initialize(ILogger logger, IMapper mapper, IConfiguration configuration) => throw new NotImplementedException(Issue);
        public static void RunningFromPortal() => throw new NotImplementedException(Issue);
        public static Task SetAllCryptoKeys() => throw new NotImplementedException(Issue);
        public static Task SceneLoadAsync(bool force = true) => throw new NotImplementedException(Issue);
        public static Task<string> GetWebSocketKeyAsync() => throw new NotImplementedException(Issue);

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

            public string EncryptString(string value) => throw new NotImplementedException(Issue);
            public string DecryptString(string value) => throw new NotImplementedException(Issue);
            public Task<ArmClient> GetAzResArmClientAsync() => throw new NotImplementedException(Issue);
        }
    }
}
