/*
 * Builds the signed-in portal user's access profile, keeps it in the session, and answers role
 * questions for scenes, host pools and session hosts. Initialize must run first: it splits the
 * comma-separated config:Administrators setting into admin user names and admin group ids.
 * GetCurrentUserAsync returns the profile stored under "HydraUser", or rebuilds it from Microsoft
 * Graph (profile and group memberships) and from role assignments in Repository, then stores it
 * again. The UserWeb role methods choose the highest matching assignment, using two static caches
 * that map session hosts to host pools and host pools to scenes, shared by every request in the
 * process.
 */
using System.Collections.Concurrent;
using Microsoft.Extensions.Configuration;
using System.Collections.Generic;
using System;
using Microsoft.AspNetCore.Http;
using Microsoft.Graph.Models;
using Microsoft.Graph;
using Newtonsoft.Json;
using System.Threading.Tasks;
using System.Linq;
using HydraShared.Entities;
using Microsoft.Extensions.Logging;

namespace Portal.Models
{
    public static class WebAuthenticationHelper
    {
        private static ILogger _logger;
        /// <summary>
        /// Replaced with new lists on each Initialize call; holds admin entries that contain "@",
        /// stored exactly as split from the setting.
        /// </summary>
        public static List<string> LocalAdministratorUsers = new List<string>();
        /// <summary>
        /// Filled by Initialize with every admin entry that parses as a GUID.
        /// </summary>
        public static List<Guid> LocalAdministratorsGroups = new List<Guid>();
        /// <summary>
        /// Caches host pool id to scene id. Entries are never removed, and unknown pools are not
        /// cached.
        /// </summary>
        static ConcurrentDictionary<Guid, Guid> _hostPoolSceneDic = new ConcurrentDictionary<Guid, Guid>();
        /// <summary>
        /// Caches session host id to host pool id. Both lookup methods clear it completely once it
        /// holds more than 50000 entries.
        /// </summary>
        static ConcurrentDictionary<Guid, Guid> _sessionHostHostPoolDic = new ConcurrentDictionary<Guid, Guid>();
        static IConfiguration _configuration;

        /// <summary>
        /// Must run before GetCurrentUserAsync, which reads _configuration and both admin lists.
        /// </summary>
        public static void Initialize(ILogger logger, IConfiguration configuration)
        {
            _configuration = configuration;
            _logger = logger;

            LocalAdministratorUsers = new List<string>();
            LocalAdministratorsGroups = new List<Guid>();
            string localAdmins = _configuration[$"config:Administrators"];
            _logger.LogInformation($"Reading local config for config:Administrators: {localAdmins}");
            // A missing setting gives null here, so no admins are configured and no exception is
            // thrown.
            string[] adminEntries = localAdmins?.Split(new char[] { ',' });

            if (adminEntries != null)
            {
                foreach (string entry in adminEntries)
                {
                    Guid groupId = Guid.Empty;
                    Guid.TryParse(entry, out groupId);
                    // An entry is tried as a GUID first. Only if that fails and it contains "@" is
                    // it kept as a user name; any other entry is dropped.
                    if (groupId == Guid.Empty)
                    {
                        if (entry.Contains("@"))
                        {
                            LocalAdministratorUsers.Add(entry);
                        }
                    }
                    else
                    {
                        LocalAdministratorsGroups.Add(groupId);
                    }
                }
            }
        }
        /// <summary>
        /// IsAuthenticated is set only when the user holds at least one role assignment or is a
        /// full admin, so a Graph-known user without roles gets false.
        /// </summary>
        public static async Task<bool> IsUserAuthenticatedAsync(IHttpContextAccessor ctx, GraphServiceClient graphServiceClient)
        {
            var currentUser = await GetCurrentUserAsync(ctx, graphServiceClient);

            if (currentUser != null && currentUser.IsAuthenticated)
            {
                return true;
            }
            return false;
        }

        public static async Task<UserWeb> GetCurrentUserAsync(IHttpContextAccessor ctx, GraphServiceClient graphServiceClient)
        {
            return await GetCurrentUserAsync(ctx.HttpContext, graphServiceClient);
        }

        public static async Task<UserWeb> GetCurrentUserAsync(HttpContext httpContext, GraphServiceClient graphServiceClient)
        {
            // Without an identity name no Graph call is made and null is returned.
            string upn = httpContext?.User?.Identity?.Name;
            if (upn == null)
            {
                return null;
            }


            // The session copy is reused only if it was authenticated and belongs to the same UPN.
            // Unauthenticated users are rebuilt from Graph on every call.
            UserWeb currentUser = httpContext.Session.GetObjectFromJson<UserWeb>("HydraUser");
            if (currentUser != null && currentUser.IsAuthenticated && currentUser.Upn == upn)
            {
                return currentUser;                
            }

            Guid tenantGuid = Guid.Empty;   
            // A missing or unparsable tenant claim leaves Guid.Empty, which cannot match the
            // configured tenant, so such a user cannot become full admin through the config list.
            Guid.TryParse(httpContext.User.FindFirst("http://schemas.microsoft.com/identity/claims/tenantid")?.Value, out tenantGuid);


            // Get the list of groups the authenticated user is in
            DirectoryObjectCollectionResponse graphGroups = null;


            List<DirectoryObject> groups = new List<DirectoryObject>();

            User graphUser = await graphServiceClient.Me.GetAsync();
            // Walks every page of the user's memberOf result. The callback returns true so
            // iteration continues to the end.
            var pageIterator = PageIterator<DirectoryObject, DirectoryObjectCollectionResponse>
                .CreatePageIterator(
                    graphServiceClient,
                    graphGroups = await graphServiceClient.Me.MemberOf.GetAsync(),
                    (graphGroup) =>
                    {
                        groups.Add(graphGroup);
                        return true;
                    }
                );
            await pageIterator.IterateAsync();

            // Starts unauthenticated; the flag is raised only after roles are checked. Email falls
            // back to the UPN when Graph has no mail value.
            currentUser = new UserWeb()
            {
                IsAuthenticated = false,
                Name = graphUser.Surname,
                GivenName = graphUser.GivenName,
                Upn = upn,
                Email = graphUser.Mail ?? upn,
                TenantGuid = tenantGuid
            };


            if (string.IsNullOrEmpty(currentUser.GivenName))
            {
                currentUser.GivenName = currentUser.Upn;
            }
            bool isMemberOfAdminGroup = false;
            currentUser.Groups = new List<Guid>();
            if (groups != null)
            {
                foreach (DirectoryObject group in groups)
                {
                    Guid groupId = Guid.Empty;
                    // Memberships whose ids do not parse as GUIDs are skipped, and so they do not
                    // count toward roles or admin status.
                    Guid.TryParse(group?.Id, out groupId);
                    if (groupId != Guid.Empty)
                    {
                        currentUser.Groups.Add(groupId);
                        if (LocalAdministratorsGroups.Contains(groupId))
                        {
                            isMemberOfAdminGroup = true;
                        }
                    }
                }
            }
            // Set IsFullAdmin
            if (string.Equals(tenantGuid.ToString(), _configuration["AzureAd:TenantId"].ToString(), StringComparison.CurrentCultureIgnoreCase) && (LocalAdministratorUsers.Contains(currentUser.Upn, StringComparer.CurrentCultureIgnoreCase) || isMemberOfAdminGroup))
            {
                // Set only when the tenant claim equals AzureAd:TenantId (case-insensitive) and
                // the UPN is in the admin list or the user is in an admin group.
                currentUser.IsFullAdmin = true;
            }

            // Assignments are looked up by UPN and group ids. A null result becomes an empty list
            // so the Count and Exists calls below are safe.
            currentUser.Roles = await Repository.RoleBasedAccessByUserGroupIdGetAsync(currentUser.Upn, currentUser.Groups) ?? new List<RoleBasedAccessByUserGroupId>();
            // Checked before the DeveloperGlobal promotion below. Promotion needs such an
            // assignment, which already makes Roles non-empty, so the order does not change the
            // result.
            if (currentUser.Roles.Count() > 0 || currentUser.IsFullAdmin)
            {
                currentUser.IsAuthenticated = true;
            }

            // A DeveloperGlobal assignment scoped to no scene and no host pool also grants full
            // admin.
            if (currentUser.Roles.Exists(n => n.HostPoolId == Guid.Empty && n.SceneId == Guid.Empty && n.Role == RoleBasedAccessRole.DeveloperGlobal))
            {
                currentUser.IsFullAdmin = true;
            }

            // Computed before the downgrade below, so it still sees scene-scoped DeveloperGlobal
            // assignments. A full admin gets every scene.
            currentUser.FullAdminTenants = await currentUser.GetSceneIdsWithPermissionOrHigherAsync(RoleBasedAccessRole.DeveloperGlobal);

            // This code removes "Developer_Global" so it doesn't get processed later on.
            // Scripting/Adding applications for Tenant (Scene) A should not give Tenant B Developer_Global access to add applications
            if (!currentUser.IsFullAdmin)
            {
                // The role objects are changed in place, so the downgraded value is also what gets
                // saved to the session and what every later role check sees.
                foreach (RoleBasedAccessByUserGroupId roleBasedAccessByUserGroupId in currentUser.Roles)
                {
                    if (roleBasedAccessByUserGroupId.Role == RoleBasedAccessRole.DeveloperGlobal)
                    {
                        roleBasedAccessByUserGroupId.Role = RoleBasedAccessRole.HostPoolAdmin;
                    }
                }
            }
            // Runs after the downgrade, so a scene-scoped DeveloperGlobal assignment counts here
            // as HostPoolAdmin for that scene.
            currentUser.HostPoolAdminTenants = await currentUser.GetSceneIdsWithPermissionOrHigherAsync(RoleBasedAccessRole.HostPoolAdmin);

            // The global config is read only when the user is not a full admin but is a host pool
            // admin somewhere, because && short-circuits.
            currentUser.ViewScriptAccess = (currentUser.IsFullAdmin || (currentUser.HostPoolAdminTenants.Any() && (await Repository.SystemStateGlobalConfigGetInterval()).ScriptCollectionAllowHostPoolAdmins));

            // Granted to full admins or to anyone with WorkspaceAdmin or higher at scene level in
            // any scene.
            currentUser.ViewCanCreateImages = currentUser.IsFullAdmin || (await currentUser.GetSceneIdsWithPermissionOrHigherAsync(RoleBasedAccessRole.WorkspaceAdmin)).Any();

            // Saves the profile even when it is unauthenticated. The check at the top then ignores
            // it and rebuilds it on the next call.
            httpContext.Session.SetObjectAsJson("HydraUser", currentUser);
            return currentUser;
        }

        /// <summary>
        /// Session-serialized user profile. Its private helpers use the outer class's static
        /// caches, so lookups are shared across users.
        /// </summary>
        public class UserWeb()
        {
            public String Name { get; set; }
            public String GivenName { get; set; }
            public String Upn { get; set; }
            public Guid TenantGuid { get; set; }
            public String Email { get; set; }
            public bool IsAuthenticated { get; set; }
            public bool IsFullAdmin { get; set; }
            public bool ViewCanCreateImages { get; set; }
            public bool ViewScriptAccess { get; set; }
            public async Task<bool> HasReadAccessByHostPoolIdAsync(Guid hostPoolId)
            {
                if (IsFullAdmin)
                {
                    return true;
                }
                var access = await GetAccessRoleByHostPoolIdAsync(hostPoolId);

                // Relies on the enum order: any role ranked at or above ReadOnly grants read
                // access.
                if (access >= RoleBasedAccessRole.ReadOnly)
                {
                    return true;
                }

                return false;
            }
            /// <summary>
            /// Returns Guid.Empty for an unknown session host. That result is not cached, so each
            /// later lookup for it goes back to the repository.
            /// </summary>
            async Task<Guid> GetHostPoolIdBySessionHostAsync(Guid sessionHostId)
            {
                if (_sessionHostHostPoolDic.Count > 50000)
                {
                    _sessionHostHostPoolDic.Clear();
                }

                if (_sessionHostHostPoolDic.TryGetValue(sessionHostId, out Guid cachedHostPoolId))
                {
                    return cachedHostPoolId;
                }

                Correlation? correlation = null;          
                var sessionHost = await Repository.SessionHostEntityGetAsync(sessionHostId, correlation);

                if (sessionHost != null)
                {
                    _sessionHostHostPoolDic.TryAdd(sessionHostId, sessionHost.HostPoolId);
                    return sessionHost.HostPoolId;
                }

                return Guid.Empty;
            }
            /// <summary>
            /// Returns the distinct host pool ids of the given hosts. Cache hits are collected
            /// first, and the remaining ids are fetched in one repository call. Hosts the
            /// repository does not return are simply absent from the result.
            /// </summary>
            async Task<List<Guid>> GetHostPoolIdsBySessionHostsAsync(List<Guid> sessionHostIds)
            {
                if (_sessionHostHostPoolDic.Count > 50000)
                {
                    _sessionHostHostPoolDic.Clear();
                }


                List<Guid> returnValue = new List<Guid>();
                List<Guid> notInCache = new List<Guid>();

                foreach (var sessionHostId in sessionHostIds)
                {
                 
                    if (_sessionHostHostPoolDic.TryGetValue(sessionHostId, out Guid hostPoolId))
                    {
                        if (!returnValue.Contains(hostPoolId))
                        {
                            returnValue.Add(hostPoolId);
                        }                   
                    }
                    else
                    {
                        notInCache.Add(sessionHostId);
                    }
                }
                Correlation? correlation = null;
                // Called even when every id was cached, in which case notInCache is empty.
                var sessionHosts = await Repository.SessionHostEntitiesGetAsync(notInCache, correlation);

                if (sessionHosts != null)
                {
                    foreach (var sessionHost in sessionHosts)
                    {
                        _sessionHostHostPoolDic.TryAdd(sessionHost.Id, sessionHost.HostPoolId);
                        if (!returnValue.Contains(sessionHost.HostPoolId))
                        {
                            returnValue.Add(sessionHost.HostPoolId);
                        }
                    }

                    // If the repository returned null, the else path below returns an empty list
                    // and the cache hits collected above are not returned.
                    return returnValue;
                }

                return new List<Guid>();
            }
            /// <summary>
            /// An unknown host pool yields Guid.Empty, which then matches only assignments with no
            /// scene.
            /// </summary>
            async Task<Guid> GetSceneIdByHostPoolAsync(Guid hostPoolId)
            {
                if (_hostPoolSceneDic.ContainsKey(hostPoolId))
                {
                    return _hostPoolSceneDic[hostPoolId];
                }

                var hostPool = await Repository.HostPoolEntityGetAsync(hostPoolId);

                if (hostPool != null)
                {
                    _hostPoolSceneDic.TryAdd(hostPoolId, hostPool.Scene);
                    return hostPool.Scene;
                }

                return Guid.Empty;

            }
            /// <summary>
            /// Full admins short-circuit to the top role. Otherwise the scene is looked up so
            /// scene-wide assignments can apply to the pool.
            /// </summary>
            public async Task<RoleBasedAccessRole> GetAccessRoleByHostPoolIdAsync(Guid hostPoolId)
            {
                if (IsFullAdmin)
                {
                    return RoleBasedAccessRole.DeveloperGlobal;
                }
                Guid sceneId = await GetSceneIdByHostPoolAsync(hostPoolId);

                // Matches assignments that are tenant-wide, scene-wide for this pool's scene, or
                // on this exact pool, and keeps the highest. For example, ReadOnly on scene S plus
                // HostPoolAdmin on pool P gives pool P in S whichever ranks higher, and another
                // pool in S gets ReadOnly.
                var role = Roles.Where(n => ((n.SceneId == Guid.Empty || n.SceneId == sceneId) && (n.HostPoolId == Guid.Empty)) || n.HostPoolId == hostPoolId).OrderByDescending(m => m.Role).Take(1);
                return role.Any() ? role.First().Role : RoleBasedAccessRole.None;
            }
            public async Task<RoleBasedAccessRole> GetAccessRoleBySessionHostIdAsync(Guid sessionHostId)
            {
                if (IsFullAdmin)
                {
                    return RoleBasedAccessRole.DeveloperGlobal;
                }


                // An unknown session host gives no access, before any scene lookup.
                Guid hostPoolId = await GetHostPoolIdBySessionHostAsync(sessionHostId);

                if (hostPoolId == Guid.Empty)
                {
                    return RoleBasedAccessRole.None;
                }

                Guid sceneId = await GetSceneIdByHostPoolAsync(hostPoolId);

                var role = Roles.Where(n => ((n.SceneId == Guid.Empty || n.SceneId == sceneId) && (n.HostPoolId == Guid.Empty)) || n.HostPoolId == hostPoolId).OrderByDescending(m => m.Role).Take(1);
                var returnValue = role.Any() ? role.First().Role : RoleBasedAccessRole.None;

                // Desktop and power users reach a host only if it is assigned to them. This check
                // fetches the host again without the cache and compares the assigned user to the
                // UPN, ignoring case.
                if (returnValue == RoleBasedAccessRole.DesktopUser || returnValue == RoleBasedAccessRole.PowerUser)
                {
                    // Make sure the user has the session host assigned to them.
                    Correlation? correlation = null;
                    var sessionHost = await Repository.SessionHostEntityGetAsync(sessionHostId, correlation);

                    if (sessionHost == null || !string.Equals(sessionHost.AssignedUser, Upn, StringComparison.CurrentCultureIgnoreCase))
                    {
                        returnValue = RoleBasedAccessRole.None;
                    }
                }
                return returnValue;
            }
            /// <summary>
            /// Returns the weakest role the user has across the host pools of all given hosts. It
            /// returns None for an empty list or when no given host is found.
            /// </summary>
            public async Task<RoleBasedAccessRole> GetLowestAccessRoleBySessionHostIdsAsync(List<Guid> sessionHostIds)
            {
                if (IsFullAdmin)
                {
                    return RoleBasedAccessRole.DeveloperGlobal;
                }

                RoleBasedAccessRole returnValue = RoleBasedAccessRole.None;

                var sessionHostHostPoolIds = await GetHostPoolIdsBySessionHostsAsync(sessionHostIds);

                // Makes the first pool's role the starting value. Without it, the initial None
                // would always win the minimum.
                bool first = true;

                foreach (Guid hostPoolId in sessionHostHostPoolIds)
                {
                    if (hostPoolId == Guid.Empty)
                    {
                        return RoleBasedAccessRole.None;
                    }


                    Guid sceneId = await GetSceneIdByHostPoolAsync(hostPoolId);

                    var role = Roles.Where(n => ((n.SceneId == Guid.Empty || n.SceneId == sceneId) && (n.HostPoolId == Guid.Empty)) || n.HostPoolId == hostPoolId).OrderByDescending(m => m.Role).Take(1);
                    var value = role.Any() ? role.First().Role : RoleBasedAccessRole.None;

                    // As in the single-host check, desktop and power users reach only the hosts of
                    // this pool that are assigned to them.
                    if (value == RoleBasedAccessRole.DesktopUser || value == RoleBasedAccessRole.PowerUser)
                    {
                        Correlation? correlation = null;
                        // Fetches every given host, and any host in this pool that is assigned to
                        // someone else drops this pool's role to None.
                        var sessionHosts = await Repository.SessionHostEntitiesGetAsync(sessionHostIds, correlation);

                        if (sessionHosts == null || sessionHosts.Any(n => n.HostPoolId == hostPoolId && !string.Equals(n.AssignedUser, Upn, StringComparison.CurrentCultureIgnoreCase)))
                        {
                            value = RoleBasedAccessRole.None;
                        }
                    }

                    if (first)
                    {
                        returnValue = value;
                        first = false;
                    }
                    else
                    {
                        // Keeps the minimum, so one pool with weak access lowers the result for
                        // the whole set.
                        if (value < returnValue)
                        {
                            returnValue = value;
                        }
                    }
                }

                return returnValue;
            }

            public async Task<RoleBasedAccessRole> GetAccessRoleBySceneIdAsync(Guid sceneId)
            {
                if (IsFullAdmin)
                {
                    return RoleBasedAccessRole.DeveloperGlobal;
                }

                // Unlike the per-pool checks, this also counts assignments scoped to a single host
                // pool. An assignment with a host pool but no scene matches every scene here.
                var role = Roles.Where(n => n.SceneId == Guid.Empty || n.SceneId == sceneId).OrderByDescending(m => m.Role).Take(1);
                return role.Any() ? role.First().Role : RoleBasedAccessRole.None;
            }
            public async Task<RoleBasedAccessRole> GetAccessRoleBySceneIdForAllResourceAsync(Guid sceneId)
            {
                if (IsFullAdmin)
                {
                    return RoleBasedAccessRole.DeveloperGlobal;
                }

                // Counts only scene-wide and tenant-wide assignments, so access granted on a
                // single host pool does not raise the result.
                var role = Roles.Where(n => (n.SceneId == Guid.Empty || n.SceneId == sceneId) && (n.HostPoolId == Guid.Empty)).OrderByDescending(m => m.Role).Take(1);
                return role.Any() ? role.First().Role : RoleBasedAccessRole.None;
            }
            public async Task<RoleBasedAccessRole> GetAccessHighestRoleInAnyTenant()
            {
                if (IsFullAdmin)
                {
                    return RoleBasedAccessRole.DeveloperGlobal;
                }

                // Highest role across all assignments, whatever their scope.
                var role = Roles.OrderByDescending(m => m.Role).Take(1);
                return role.Any() ? role.First().Role : RoleBasedAccessRole.None;
            }
            /// <summary>
            /// Lists the scenes where the user has a scene-wide or tenant-wide assignment at or
            /// above the given role. A full admin gets every scene returned by ScenesGetAsync.
            /// </summary>
            public async Task<List<Guid>> GetSceneIdsWithPermissionOrHigherAsync(RoleBasedAccessRole roleBasedAccess)
            {
                var scenes = await Repository.ScenesGetAsync(false);
                List<Guid> returnValue = new List<Guid>();

                foreach (Scene scene in scenes)
                {
                    // Assignments tied to a host pool are excluded, so pool-level roles never
                    // qualify a whole scene.
                    var role = Roles.FirstOrDefault(n => (n.SceneId == scene.Id || n.SceneId == Guid.Empty) && (n.HostPoolId == Guid.Empty) && (n.Role >= roleBasedAccess));
                    if (IsFullAdmin || role != null)
                    {
                        returnValue.Add(scene.Id);
                    }
                }

                return returnValue;
            }
            /// <summary>
            /// Graph group ids the user belongs to, used for the role lookup and the admin-group
            /// check.
            /// </summary>
            public List<Guid> Groups { get; set; } = new List<Guid>();
            /// <summary>
            /// Assignments loaded at sign-in. For non-full-admins, DeveloperGlobal entries are
            /// already downgraded to HostPoolAdmin.
            /// </summary>
            public List<RoleBasedAccessByUserGroupId> Roles { get; set; } = new List<RoleBasedAccessByUserGroupId>();

            /// <summary>
            /// Scenes where the user is HostPoolAdmin or higher, counted after the downgrade.
            /// </summary>
            public List<Guid> HostPoolAdminTenants { get; set; } = new List<Guid>();

            /// <summary>
            /// Scenes where the user held DeveloperGlobal, counted before the downgrade.
            /// </summary>
            public List<Guid> FullAdminTenants { get; set; } = new List<Guid>();

        }
    }
}
