/*
 * Tests the static AuthenticationEngine and the Hydra setup: scene encryption under a crypto key,
 * detection of US cloud settings, loading scenes from the repository with caching, and the agent
 * key kept in the database. Each unit test re-initialises the static engine with in-memory
 * settings, so the Repository collection keeps them apart from other users of that state. The
 * second class checks the same behaviour through the running portal: engine flags, the agent key
 * route and who may read it, and a deployment password that is stored encrypted once and decrypts
 * with the key from the stack's cloud.json.
 */
using System.Net;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using AutoMapper;
using HydraShared;
using HydraShared.Entities;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging.Abstractions;
using Newtonsoft.Json;
using Websockets;
using Xunit;
using static HydraShared.AuthenticationEngine;

namespace Portal.Tests;

[Collection("Repository")]
public class AuthenticationEngineTests
{
    /// <summary>A scene whose crypto key is a new Hydra-CryptoKey, taken as the portal takes it.</summary>
    static async Task<AuthenticationScene> NewSceneAsync()
    {
        // Each call installs a new random 32-byte key, so scenes made by two calls cannot read
        // each other's values.
        Initialize(NullLogger.Instance, null, Settings(("Hydra-CryptoKey", Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)))));
        await SetAllCryptoKeys();
        return new AuthenticationScene();
    }

    static IConfiguration Settings(params (string Key, string Value)[] settings)
    {
        return new ConfigurationBuilder().AddInMemoryCollection(settings.Select(s => new KeyValuePair<string, string>(s.Key, s.Value))).Build();
    }

    [Fact]
    public async Task PasswordsAreEncryptedOnceAndOnlyTheirSceneDecryptsThem()
    {
        var scene = await NewSceneAsync();
        // The controllers' rule: a value that does not decrypt is plain text and gets encrypted.
        var password = "P@ssw0rd";
        // First pass: the plain password does not decrypt, so it is encrypted. Second pass: it now
        // decrypts, so it stays as it is and ends up encrypted exactly once.
        for (int i = 0; i < 2; i++)
        {
            if (string.IsNullOrEmpty(scene.DecryptString(password))) password = scene.EncryptString(password);
        }
        Assert.Equal("P@ssw0rd", scene.DecryptString(password));
        // A scene with another key gets an empty string instead of an error.
        Assert.Equal("", (await NewSceneAsync()).DecryptString(password));
        // Null, empty, plain text and a base64 string not made with this key all decrypt to an
        // empty string rather than throwing.
        Assert.All(new[] { null, "", "plain text", "QUJDREVGR0hJSktMTU5PUFFSU1RVVldYWVo0NTY3ODk=" }, v => Assert.Equal("", scene.DecryptString(v)));
        Assert.Null(scene.EncryptString(null));
    }

    [Fact]
    public async Task UsVersionFollowsSignInInstanceOrVault()
    {
        async Task<bool> IsUs(string key, string value)
        {
            // Hydra is re-initialised with this one setting alone, so each check sees only that
            // value.
            Hydra.HydraClassInit(NullLogger.Instance, null, Settings((key, value)));
            return await Hydra.IsUsVersion();
        }
        Assert.True(await IsUs("AzureAd:Instance", "https://login.microsoftonline.us/"));
        Assert.True(await IsUs("config:KeyVaultUri", "https://kv.vault.usgovcloudapi.net/"));
        Assert.False(await IsUs("AzureAd:Instance", "https://login.microsoftonline.com/"));
    }

    [Fact]
    public async Task ScenesLoadFromTheRepositoryAndKeysAreKept()
    {
        var key = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
        // A new database file for this test, with a known crypto key.
        var settings = Settings(("config:DatabasePath", Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".db")), ("Hydra-CryptoKey", key));
        Hydra.HydraClassInit(NullLogger.Instance, null, settings);
        await Hydra.InitializeDatabaseConnectionAndLogAnalyticsAsync();
        // Two-way maps between Scene and AuthenticationScene are handed to the engine for loading
        // and storing scenes.
        var mapper = new Mapper(new MapperConfiguration(cfg =>
        {
            cfg.CreateMap<Scene, AuthenticationScene>();
            cfg.CreateMap<AuthenticationScene, Scene>();
        }));
        Initialize(NullLogger.Instance, mapper, settings);
        RunningFromPortal();
        await SetAllCryptoKeys();

        // The secret is encrypted under the engine's key before it is stored, so the loaded scene
        // must be able to decrypt it.
        var secret = new AuthenticationScene().EncryptString("scene-secret");
        var enabled = new Scene { Id = Guid.NewGuid(), DisplayName = "Contoso", Enabled = true, ResApplicationSecret = secret };
        var disabled = new Scene { Id = Guid.NewGuid(), DisplayName = "Fabrikam" };
        await Repository.StoreAsync(enabled.Id.ToString(), enabled);
        await Repository.StoreAsync(disabled.Id.ToString(), disabled);
        await SceneLoadAsync(false);

        var loaded = AuthenticationScenes.Single(s => s.Id == enabled.Id);
        // The disabled scene is loaded too, so the count is 2.
        Assert.Equal(2, AuthenticationScenes.Count);
        Assert.True(loaded.Enabled && loaded.Scene.Id == enabled.Id && loaded.DisplayName == "Contoso");
        Assert.Equal("scene-secret", loaded.DecryptString(loaded.ResApplicationSecret));

        // The default call keeps a fresh list; false reloads at once.
        await Repository.DeleteAsync<Scene>(disabled.Id.ToString());
        // The deleted scene is still counted because the default call reuses the list loaded
        // moments ago.
        await SceneLoadAsync();
        Assert.Equal(2, AuthenticationScenes.Count);
        await SceneLoadAsync(false);
        Assert.Single(AuthenticationScenes);

        // The agents' key and the installation date are created once and kept in the database.
        var wsKey = await GetWebSocketKeyAsync();
        // The generated key has 64 characters.
        Assert.Equal(64, wsKey.Length);
        // A second call returns the stored value instead of making a new key.
        Assert.Equal(wsKey, (await Repository.SystemStateGetAsync(SystemStateType.NotifcationsKey)).Store);
        Assert.Equal(wsKey, await GetWebSocketKeyAsync());
        // The installation date is stored in round-trip ("o") format.
        Assert.Equal((await Hydra.InstallationDate()).ToString("o"), (await Repository.GetAsync<SystemState>("InstallationDate")).Store);
    }
}

[Collection("Stack")]
public class AuthenticationEngineJobTests
{
    [Fact]
    public async Task EngineChecksAndTheAgentKeyAnswer()
    {
        var admin = await Stack.SignInAsync("admin@contoso.example");
        // Both engine checks answer with the plain text "false" on this stack.
        Assert.Equal("false", await admin.GetStringAsync("/Data/engine/us"));
        Assert.Equal("false", await admin.GetStringAsync("/Data/engine/NdTCheck"));
        var key = (string)JsonNode.Parse(await admin.GetStringAsync("/Data/systemstates/NotifcationsKey"))["Store"];

        // It is the key an agent is let in with.
        var id = "/endpoints/" + Guid.NewGuid();
        using var agent = new ClientWebSocket();
        // The portal's https address becomes a wss address for the socket.
        await agent.ConnectAsync(new Uri(Stack.Portal.Replace("https:", "wss:") + "/ws"), default);
        await WebSocketText.SendAsync(agent, JsonConvert.SerializeObject(new AgentHello { Id = id, Version = 3000001, Key = key }), default);
        // Polls up to 20 × 250 ms = 5 s for the new agent to appear.
        for (var i = 0; i < 20 && !(await admin.GetStringAsync("/Debug/ws")).Contains(id); i++) await Task.Delay(250);
        Assert.Contains(id, await admin.GetStringAsync("/Debug/ws"));

        var helpdesk = await Stack.SignInAsync("helpdesk@contoso.example");
        // A helpdesk user asking for the key gets 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await helpdesk.GetAsync("/Data/systemstates/NotifcationsKey")).StatusCode);
    }

    [Fact]
    public async Task DeploymentPasswordIsStoredEncryptedOnce()
    {
        const string pool = "/Data/hostpools/66666666-6666-6666-6666-666666666601/";
        var admin = await Stack.SignInAsync("admin@contoso.example");
        async Task<string> PostAndRead(string password)
        {
            // Posts the password in the LocalPwEncrypted field, then reads back what the pool
            // configuration holds.
            var posted = await admin.PostAsync(pool + "deploymentsettings", new StringContent($"{{\"LocalPwEncrypted\":\"{password}\"}}"));
            Assert.True(posted.IsSuccessStatusCode);
            var stored = JsonNode.Parse(await admin.GetStringAsync(pool + "configuration"));
            return (string)stored["Configuration"]["RolloutConfiguration"]["LocalPwEncrypted"];
        }
        var encrypted = await PostAndRead("Local#Pw1");
        // Uses the same Hydra-CryptoKey as the portal, from the stack's cloud.json, so this
        // process can decrypt what the portal stored.
        var key = (string)JsonNode.Parse(File.ReadAllText(Path.Combine(Stack.Repo, "stubs/Cloud/cloud.json")))["secrets"]["Hydra-CryptoKey"];
        Initialize(NullLogger.Instance, null, new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string> { ["Hydra-CryptoKey"] = key }).Build());
        await SetAllCryptoKeys();
        Assert.Equal("Local#Pw1", new AuthenticationScene().DecryptString(encrypted));
        // Posting the stored value again leaves it unchanged, because it decrypts and so is not
        // encrypted a second time.
        Assert.Equal(encrypted, await PostAndRead(encrypted));
    }
}
