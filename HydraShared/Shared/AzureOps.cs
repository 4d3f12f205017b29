using Azure.Core;
using Newtonsoft.Json.Linq;
using static HydraShared.AuthenticationEngine;

namespace HydraShared
{
    /// <summary>
    /// Checks that the scenes' service principals hold the roles they need.
    /// </summary>
    public class AzureOps
    {
        const string AuthorizationApi = "2022-04-01";

        /// <summary>
        /// The built-in roles (role definition id, name) a scene's resource application needs on each
        /// of its subscriptions: Contributor to manage host pools, VMs and networks, and Storage File
        /// Data Privileged Contributor to list and close open handles on file shares.
        /// </summary>
        static readonly Dictionary<string, string> RequiredRoles = new()
        {
            ["b24988ac-6180-42a0-ab88-20f7382dd24c"] = "Contributor",
            ["69566ab7-960f-475b-8e7c-b113ffa6a6e8"] = "Storage File Data Privileged Contributor"
        };

        readonly string listSeparator;

        public AzureOps(string twoLetterIsoLanguage, string listSeparator, string host)
        {
            this.listSeparator = listSeparator + " ";
        }

        /// <summary>
        /// One message per enabled scene and subscription; a missing role or a scene without
        /// subscriptions gives an "Error: " message, and then "InvalidPrincipals" comes last.
        /// </summary>
        public async Task<List<string>> CheckAzurePermissionsAreCompleteAndAssigned()
        {
            var messages = new List<string>();
            var valid = true;
            foreach (var scene in AuthenticationScenes.Where(n => n.Enabled))
            {
                var arm = await scene.GetAzResArmClientAsync();
                var principalId = await PrincipalIdAsync(scene);
                var principal = $"the service principal {scene.ResApplicationId} of scene {scene.DisplayName}";
                var subscriptions = 0;
                await foreach (var subscription in arm.GetSubscriptions().GetAllAsync())
                {
                    subscriptions++;
                    var assignments = await ArmRequest.ListAsync(arm, $"{subscription.Id}/providers/Microsoft.Authorization/roleAssignments?api-version={AuthorizationApi}&$filter=assignedTo('{principalId}')");
                    var roles = assignments.Select(n => n["properties"])
                        .Where(n => subscription.Id.ToString().StartsWith((string)n["scope"], StringComparison.OrdinalIgnoreCase))
                        .Select(n => ((string)n["roleDefinitionId"]).Split('/').Last().ToLowerInvariant()).ToList();
                    var missing = RequiredRoles.Where(r => !roles.Contains(r.Key)).Select(r => r.Value).ToList();
                    if (missing.Count == 0)
                    {
                        messages.Add($"In subscription {subscription.Data.DisplayName}, {principal} has the roles {string.Join(listSeparator, RequiredRoles.Values)}.");
                    }
                    else
                    {
                        valid = false;
                        messages.Add($"Error: In subscription {subscription.Data.DisplayName}, {principal} lacks the roles {string.Join(listSeparator, missing)}.");
                    }
                }
                if (subscriptions == 0)
                {
                    valid = false;
                    messages.Add($"Error: {principal} has access to no subscription.");
                }
            }
            if (!valid) messages.Add("InvalidPrincipals");
            return messages;
        }

        /// <summary>The object id of the scene's resource application: the oid claim of its Resource Manager token.</summary>
        static async Task<string> PrincipalIdAsync(AuthenticationScene scene)
        {
            var token = await scene.GetResCredential().GetTokenAsync(new TokenRequestContext(new[] { ResourceManagerEndpoint + ".default" }), default);
            return (string)JObject.Parse(token.Token.Split('.')[1].DecodeFrom64())["oid"];
        }
    }
}
