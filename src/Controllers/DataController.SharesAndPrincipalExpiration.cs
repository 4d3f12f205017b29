using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using HydraShared;
using HydraShared.Entities;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using Portal.Models;
using static Portal.Models.WebAuthenticationHelper;
using static HydraShared.Tools;
using static HydraShared.AuthenticationEngine;
using static HydraShared.AzureResources;
using Action = HydraShared.Entities.Action;
using Application = Microsoft.Graph.Models.Application;

namespace Portal.Controllers;

public partial class DataController : ControllerBase
{
    private static int _timeOutSecondsDefault = 1200;
    private static int _checkForUpdateEachSeconds = 1;
    private static readonly SemaphoreSlim _semaphoreCheckSecurity = new SemaphoreSlim(1, 1);
    private static readonly SemaphoreSlim _semaphore = new SemaphoreSlim(1, 1);

    [HttpPost, Route("AzResourceAutomation/scene/{id}/type/StorageAccountFileShare/resourceId64/{resourceId64}/delete")]
    public async Task<ContentResult> AzResourceAutomationDeleteConfigurationShare([FromRoute] Guid id, [FromRoute] string resourceId64)
    {
        var currentUser = await GetCurrentUserAsync(_httpContext, _graphServiceClient);
        var roleHostPool = await currentUser.GetAccessRoleBySceneIdAsync(id);
        // Deleting the share needs at least the Manages role on the scene.
        if (roleHostPool < RoleBasedAccessRole.Manages)
            return new ContentResult { Content = $"Access denied", StatusCode = 401 };

        var action = new Action() { Scene = id, CreatedFrom = (await GetCurrentUserAsync(_httpContext, _graphServiceClient)).Upn, ResourceId = resourceId64.DecodeFrom64(), ResourceType = ResourceType.StorageAccount };
        // The stored name has the form "account/share", taken from the decoded resource id.
        action.ResourceName = Az.GetPartOfId(action.ResourceId, ResourceType.StorageAccount) + "/" + Az.GetPartOfId(action.ResourceId, ResourceType.StorageAccountFileShare);
        action.Type = ActionType.ConfigurationShareDelete;
        using (var reader = new StreamReader(Request.Body))
        {
            var aas = JsonConvert.DeserializeObject<AzResourceAutomation>(await reader.ReadToEndAsync());
            // Scene, resource id and type come from the route and override whatever the request
            // body sent.
            aas.ResourceId = resourceId64.DecodeFrom64();
            aas.Scene = id;
            aas.Type = AzResourceAutomationType.Shell;
            action.Configuration = JsonConvert.SerializeObject(aas);
            // The action is queued first and then awaited; WaitForCompletion builds the response.
            await Repository.ActionSetOrUpdateAsync(action);
            var actionResult = await WaitForCompletion(action);
            return actionResult;
        }
    }

    private async Task<string> CheckServicePrincipalExpiration()
    {
        var currentUser = await GetCurrentUserAsync(_httpContext, _graphServiceClient);
        // Only full administrators see the warning; everyone else gets an empty string and the
        // reminder record is left untouched.
        if (!currentUser.IsFullAdmin)
            return "";

        int checkedappIds = 0, notAdded = 0;
        bool reminderSend = false;
        string message = "";

        foreach (var n in AuthenticationScenes.Where(n => n.Enabled))
        {
            // Slot 0 is the AAD application in AadTenantId; slots 1 to 5 are the resource
            // applications, all in ResTenantId.
            for (int m = 0; m <= 5; m++)
            {
                var tenantId = m == 0 ? n.AadTenantId : n.ResTenantId;
                var appId = Guid.Empty;
                if (m == 0)
                    appId = n.AadApplicationId;
                else if (m == 1)
                    appId = n.ResApplicationId;
                else if (m == 2)
                    appId = n.ResApplication2Id;
                else if (m == 3)
                    appId = n.ResApplication3Id;
                else if (m == 4)
                    appId = n.ResApplication4Id;
                else if (m == 5)
                    appId = n.ResApplication5Id;

                if (appId == Guid.Empty)
                    continue;

                // Graph is queried with the user's own tenant, so applications in any other tenant
                // cannot be looked up; they are only counted, which still triggers the general
                // reminder text.
                if (currentUser.TenantGuid != tenantId)
                {
                    checkedappIds++;
                    continue;
                }
                try
                {
                    var applications = await _graphServiceClient.Applications.GetAsync(requestConfiguration =>
                       {
                           requestConfiguration.QueryParameters.Filter =
                          $"appId eq '{appId}'";
                       });

                    // A filter on appId should match at most one application; zero or several
                    // results, or a failed call, count as not added.
                    if (applications?.Value.Count == 1)
                    {
                        Application foundApplication = applications.Value[0];

                        // Check if password credentials will expire soon
                        bool WillExpireSoon = false;
                        DateTimeOffset dateExpiring = DateTimeOffset.MinValue;
                        if (foundApplication?.PasswordCredentials != null)
                        {
                            foreach (var passwordCredential in foundApplication?.PasswordCredentials)
                            {
                                // Only secrets that are still valid and end within SpReminderDays
                                // count; already expired secrets are ignored. With several
                                // matches, the last one in the list supplies the date shown.
                                if (passwordCredential != null
                                         && passwordCredential.EndDateTime.HasValue
                                         && passwordCredential.EndDateTime.Value > DateTimeOffset.UtcNow
                                         && passwordCredential.EndDateTime.Value < DateTimeOffset.UtcNow.AddDays(Config.SpReminderDays))
                                {
                                    WillExpireSoon = true;
                                    dateExpiring = passwordCredential.EndDateTime.Value;
                                }
                            }

                            if (WillExpireSoon)
                            {
                                reminderSend = true;
                                message = message + $"The service principal for {n.DisplayName} will expire soon ({dateExpiring:M}). Please create a new secret and update the configuration in Hydra to continue without issues.\n";
                            }
                        }
                        else
                            notAdded++;
                    }
                    else
                        notAdded++;
                }
                catch (Exception)
                {
                    notAdded++;
                }
            }
        }

        // The general advice is appended whenever any application could not be checked here, even
        // when no secret is close to expiry.
        if (notAdded > 0 || checkedappIds > 0)
            message = message + $"\nPlease check that all secrets of service principals are not expiring the next time. Secrets are valid up to two years after creation. Please check all service principles in all tenants you added to Hydra and update them early.\n\nThis message will appear every {Config.SpReminderIntervalMonth} months as a reminder.";

        var remindered = await Repository.LocalSpReminderGetAsync(currentUser.Upn);

        // The reminder row is refreshed, and the message kept, when a secret expires soon, when no
        // row exists for this user yet, or when the last reminder is older than
        // SpReminderIntervalMonth months; otherwise the whole message, including the expiry
        // warnings already built, is dropped.
        if (reminderSend || String.IsNullOrEmpty(remindered.Upn) || remindered.LastReminded < DateTime.UtcNow.AddMonths(-Config.SpReminderIntervalMonth))
            await Repository.LocalSpReminderAddAsync(currentUser.Upn);
        else
            message = "";

        // The message is meant for HTML display, so line breaks become <br/>.
        return message.Replace("\n", "<br/>");
    }

    private async Task<IEnumerable<AzureStorageFileHandle>> AzResourceAutomationListShareFilesAsync(Guid sceneId, string resourceId64, string share)
    {
        if (!await WebAuthenticationHelper.IsUserAuthenticatedAsync(_httpContext, _graphServiceClient))
        {
            HttpContext.Response.StatusCode = 401; // Unauthorized
            return null;
        }

        string subscriptionId = resourceId64.DecodeFrom64();
        // The decoded resource id is reduced to the storage-account part of the id before use.
        subscriptionId = Az.GetPartsOfId(subscriptionId, ResourceType.StorageAccount);
        var authenticationScene = AuthenticationScenes.FirstOrDefault(n => n.Id == sceneId);
        var currentUser = await GetCurrentUserAsync(_httpContext, _graphServiceClient);
        // If no scene matches sceneId, authenticationScene is null here and no role applies.
        var role = authenticationScene == null ? RoleBasedAccessRole.None : await currentUser.GetAccessRoleBySceneIdAsync(authenticationScene.Id);
        // Listing open files only needs the Reader role; on denial the status is set to 401 and
        // null is returned.
        if (role < RoleBasedAccessRole.Reader)
        {
            HttpContext.Response.StatusCode = 401; // Unauthorized
            return null;
        }

        var files = await FileSharesOpenFilesAsync(sceneId, subscriptionId, share, authenticationScene, _logger);
        return files;
    }
}
