/*
 * Calls the static Repository directly against a database file in a temporary folder, with no
 * portal running. Before each test, InitializeAsync points the configuration at that file and
 * opens the connection through Hydra. The path is static, so all tests of the class share one
 * database. Each test therefore makes its own fresh GUIDs and addresses to keep apart from rows
 * that other tests leave behind.
 */
using HydraShared;
using HydraShared.Entities;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;
using Action = HydraShared.Entities.Action;

namespace Portal.Tests;

/// <summary>The repository is static: every test that touches it belongs to this collection.</summary>
[Collection("Repository")]
public class RepositoryTests : IAsyncLifetime
{
    /// <summary>
    /// Computed once per test run; the random folder name keeps separate runs from sharing a
    /// database file.
    /// </summary>
    static readonly string DatabasePath = Path.Combine(Path.GetTempPath(), $"hydra-tests-{Guid.NewGuid():N}", "hydra.db");

    public Task InitializeAsync()
    {
        var configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string> { ["config:DatabasePath"] = DatabasePath }).Build();
        // Must run before the call on the next line, because this is where Hydra receives the
        // configuration holding the database path.
        Hydra.HydraClassInit(NullLogger.Instance, null, configuration);
        return Hydra.InitializeDatabaseConnectionAndLogAnalyticsAsync();
    }

    public Task DisposeAsync() => Task.CompletedTask;

    /// <summary>
    /// Stores the action once, which gives it its id and creation time. It then moves CreatedUtc
    /// back by daysAgo and stores it again under the same id. For example, daysAgo 10 gives an
    /// action ten days old, outside a five-day window.
    /// </summary>
    static async Task<Guid> AddAction(string owner, Guid scene, ActionType type, double daysAgo)
    {
        var action = new Action { CreatedFrom = owner, Scene = scene, Type = type };
        await Repository.ActionSetOrUpdateAsync(action);
        action.CreatedUtc = action.CreatedUtc.AddDays(-daysAgo);
        await Repository.ActionSetOrUpdateAsync(action);
        return action.Id;
    }

    [Fact]
    public async Task NewActionGetsAnIdAndWaitsForTheWorker()
    {
        var action = new Action { Type = ActionType.ScriptSync, CreatedFrom = "a@contoso.example" };
        await Repository.ActionSetOrUpdateAsync(action);

        var stored = await Repository.ActionGetAsync(action.Id);
        Assert.NotEqual(Guid.Empty, action.Id);
        // A new action is stored Waiting, with a creation time stamped within the last minute; an
        // unknown id reads back as null rather than failing.
        Assert.Equal(ActionState.Waiting, stored.State);
        Assert.InRange(stored.CreatedUtc, DateTime.UtcNow.AddMinutes(-1), DateTime.UtcNow);
        Assert.Null(await Repository.ActionGetAsync(Guid.NewGuid()));
    }

    [Fact]
    public async Task ActionsAreFilteredByOwnerOrFullAdminTenantTypeAgeAndTop()
    {
        var me = $"{Guid.NewGuid():N}@contoso.example";
        var tenant = Guid.NewGuid();
        // The owner is stored in upper case, so finding it later with the lower-case address shows
        // that the owner match ignores case.
        var mine = await AddAction(me.ToUpperInvariant(), Guid.NewGuid(), ActionType.ScriptSync, 0);
        var inTenant = await AddAction("other@contoso.example", tenant, ActionType.ScriptSync, 1);
        var older = await AddAction(me, Guid.NewGuid(), ActionType.ScriptDelete, 2);
        var old = await AddAction(me, Guid.NewGuid(), ActionType.ScriptSync, 10);
        var foreign = await AddAction("other@contoso.example", Guid.NewGuid(), ActionType.ScriptSync, 0);

        async Task<List<Guid>> Ids(string upn, ActionType type, int lastDays, int top, List<Guid> tenants) =>
            (await Repository.ActionsGetAsync(upn, type, lastDays, top, tenants)).Select(a => a.Id).ToList();

        // Traced: mine (0 days, own), inTenant (1 day, another owner but in the listed tenant) and
        // older (2 days) all pass the 5-day window with any type. old (10 days) is too old, and
        // foreign has neither the owner nor the tenant. The expected order is newest first.
        Assert.Equal(new[] { mine, inTenant, older }, await Ids(me, ActionType.UNKNOWN, 5, int.MaxValue, new List<Guid> { tenant }));
        // Only ScriptSync passes here: older is a ScriptDelete, and inTenant drops out because no
        // tenants are passed.
        Assert.Equal(new[] { mine, old }, await Ids(me, ActionType.ScriptSync, int.MaxValue, int.MaxValue, new List<Guid>()));
        // A top of 1 keeps only the newest match, which is mine.
        Assert.Equal(new[] { mine }, await Ids(me, ActionType.UNKNOWN, int.MaxValue, 1, new List<Guid>()));
        // An empty name drops the owner filter, so actions of every owner come back; Contains is
        // used because other tests add actions to the same database.
        var all = await Ids("", ActionType.UNKNOWN, int.MaxValue, int.MaxValue, new List<Guid>());
        Assert.Contains(foreign, all);
        Assert.Contains(old, all);
    }

    [Fact]
    public async Task RolesAreFoundByUpnIgnoringCaseAndByGroup()
    {
        var upn = $"{Guid.NewGuid():N}@contoso.example";
        var group = Guid.NewGuid();
        var rows = new[]
        {
            new RoleBasedAccessByUserGroupId { Id = Guid.NewGuid(), UpnOrGroupName = upn.ToUpperInvariant(), Role = RoleBasedAccessRole.Reader },
            new RoleBasedAccessByUserGroupId { Id = Guid.NewGuid(), GroupId = group, UpnOrGroupName = "Helpdesk", Role = RoleBasedAccessRole.SceneHelpdesk },
            new RoleBasedAccessByUserGroupId { Id = Guid.NewGuid(), GroupId = Guid.NewGuid(), UpnOrGroupName = upn, Role = RoleBasedAccessRole.Owner },
            new RoleBasedAccessByUserGroupId { Id = Guid.NewGuid(), UpnOrGroupName = "someone@contoso.example", Role = RoleBasedAccessRole.Owner }
        };
        foreach (var row in rows) await Repository.StoreAsync(row.Id.ToString(), row);

        // Expected are rows[0], found by its name in another case, and rows[1], found by its group
        // id. rows[2] has the same name but a group id not in the list, so a row carrying a group
        // id is matched by group, not by name. rows[3] belongs to another user.
        var found = await Repository.RoleBasedAccessByUserGroupIdGetAsync(upn, new List<Guid> { group });

        // Both sides are sorted because the order of the lookup result is not part of the check.
        Assert.Equal(new[] { rows[0].Id, rows[1].Id }.OrderBy(n => n), found.Select(r => r.Id).OrderBy(n => n));
    }

    [Fact]
    public async Task GlobalConfigHasDefaultsUntilStoredAndIsReReadAfterAWrite()
    {
        Repository.RunningFromPortal();
        // Before anything is stored, the read returns a default configuration with the flag false.
        Assert.False((await Repository.SystemStateGlobalConfigGetInterval()).ScriptCollectionAllowHostPoolAdmins);

        await Repository.SystemStateSetOrUpdateAsync(new SystemState { Id = SystemStateType.GlobalConfig, Store = "{\"ScriptCollectionAllowHostPoolAdmins\":true}" });

        // The read right after the write already sees the stored value.
        Assert.True((await Repository.SystemStateGlobalConfigGetInterval()).ScriptCollectionAllowHostPoolAdmins);
    }

    [Fact]
    public async Task ScriptOrCollectionIsAllowedWhenEmptySharedOrInTheScene()
    {
        var scene = Guid.NewGuid();
        var shared = new Script { Scene = Guid.Empty };
        var own = new ScriptCollection { Scene = scene };
        await Repository.ScriptSetOrUpdateAsync(shared);
        await Repository.ScriptCollectionSetOrUpdateAsync(own);

        // An empty id is allowed in any scene.
        Assert.True(await Repository.ScriptOrCollectionAllowedInScene(scene, Guid.Empty));
        // A script whose scene is empty is shared and allowed in any scene; its Id was filled in
        // by the store call above.
        Assert.True(await Repository.ScriptOrCollectionAllowedInScene(Guid.NewGuid(), shared.Id));
        Assert.True(await Repository.ScriptOrCollectionAllowedInScene(scene, own.Id));
        // A collection tied to one scene is refused in another scene, and an id that names nothing
        // is refused everywhere.
        Assert.False(await Repository.ScriptOrCollectionAllowedInScene(Guid.NewGuid(), own.Id));
        Assert.False(await Repository.ScriptOrCollectionAllowedInScene(scene, Guid.NewGuid()));
    }
}
