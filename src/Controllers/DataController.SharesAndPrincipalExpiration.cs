/*
 * Handles three storage-account and service-principal tasks for the data controller. The delete
 * endpoint checks that the caller has at least the Manages role on a scene, stores a delete action
 * that carries the caller's automation settings, and returns whatever WaitForCompletion produces
 * for it. CheckServicePrincipalExpiration looks up each enabled scene's configured application IDs
 * in Microsoft Graph and builds an HTML reminder about secrets close to expiry, which is shown at
 * most once per configured interval unless a secret is actually expiring. The share-file listing
 * requires an authenticated user with at least Reader on the scene, then hands off to
 * FileSharesOpenFilesAsync. The static fields are shared by every request.
 */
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
    /// <summary>
    /// Static and not readonly, so one value is shared by every controller instance and can be
    /// changed at run time.
    /// </summary>
    private static int _timeOutSecondsDefault = 1200;
    private static int _checkForUpdateEachSeconds = 1;
    /// <summary>
    /// Initial and maximum count of 1, so only one caller can hold each semaphore at a time across
    /// all requests.
    /// </summary>
    private static readonly SemaphoreSlim _semaphoreCheckSecurity = new SemaphoreSlim(1, 1);
    private static readonly SemaphoreSlim _semaphore = new SemaphoreSlim(1, 1);

    [HttpPost, Route("AzResourceAutomation/scene/{id}/type/StorageAccountFileShare/resourceId64/{resourceId64}/delete")]
    public async Task<ContentResult> AzResourceAutomationDeleteConfigurationShare([FromRoute] Guid id, [FromRoute] string resourceId64)
    {
        var currentUser = await GetCurrentUserAsync(_httpContext, _graphServiceClient);
        var sceneRole = await currentUser.GetAccessRoleBySceneIdAsync(id);
        // Roles compare by their ordering, so any role ranked below Manages gets a 401.
        if (sceneRole < RoleBasedAccessRole.Manages)
            return new ContentResult { Content = $"Access denied", StatusCode = 401 };

        // ResourceId comes from the base64 route segment, while ResourceType stays StorageAccount
        // even though the target is a file share.
        var action = new Action() { Scene = id, CreatedFrom = (await GetCurrentUserAsync(_httpContext, _graphServiceClient)).Upn, ResourceId = resourceId64.DecodeFrom64(), ResourceType = ResourceType.StorageAccount };
        // Joins the account and share segments of the ID, e.g. "myaccount/myshare".
        action.ResourceName = Az.GetPartOfId(action.ResourceId, ResourceType.StorageAccount) + "/" + Az.GetPartOfId(action.ResourceId, ResourceType.StorageAccountFileShare);
        action.Type = ActionType.ConfigurationShareDelete;
        using (var reader = new StreamReader(Request.Body))
        {
            var automation = JsonConvert.DeserializeObject<AzResourceAutomation>(await reader.ReadToEndAsync());
            // The route values overwrite ResourceId, Scene and Type, so the request body cannot
            // point the automation at another resource or scene.
            automation.ResourceId = resourceId64.DecodeFrom64();
            automation.Scene = id;
            automation.Type = AzResourceAutomationType.Shell;
            action.Configuration = JsonConvert.SerializeObject(automation);
            await Repository.ActionSetOrUpdateAsync(action);
            // The action must be stored first, because the HTTP response is whatever
            // WaitForCompletion returns for it.
            return await WaitForCompletion(action);
        }
    }

    private async Task<string> CheckServicePrincipalExpiration()
    {
        var currentUser = await GetCurrentUserAsync(_httpContext, _graphServiceClient);
        // Only full admins get a message; everyone else gets an empty string and no reminder
        // record is written.
        if (!currentUser.IsFullAdmin)
            return "";

        // checkedappIds counts apps in tenants other than the user's; notAdded counts lookups that
        // failed, found no single match, or had no password credentials.
        int checkedappIds = 0, notAdded = 0;
        bool reminderSend = false;
        string message = "";

        foreach (var scene in AuthenticationScenes.Where(n => n.Enabled))
        {
            for (int slot = 0; slot <= 5; slot++)
            {
                // Slot 0 is the AAD application in AadTenantId; slots 1 to 5 are the resource
                // applications, all in ResTenantId.
                var tenantId = slot == 0 ? scene.AadTenantId : scene.ResTenantId;
                var appId = Guid.Empty;
                if (slot == 0)
                    appId = scene.AadApplicationId;
                else if (slot == 1)
                    appId = scene.ResApplicationId;
                else if (slot == 2)
                    appId = scene.ResApplication2Id;
                else if (slot == 3)
                    appId = scene.ResApplication3Id;
                else if (slot == 4)
                    appId = scene.ResApplication4Id;
                else if (slot == 5)
                    appId = scene.ResApplication5Id;

                if (appId == Guid.Empty)
                    continue;

                // The Graph client can only query the signed-in user's tenant, so apps in other
                // tenants are only counted and trigger the generic reminder text.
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

                    // Exactly one match is required; a null result, no match, or several matches
                    // all count as notAdded.
                    if (applications?.Value.Count == 1)
                    {
                        Application foundApplication = applications.Value[0];

                        // Check if password credentials will expire soon
                        bool willExpireSoon = false;
                        DateTimeOffset dateExpiring = DateTimeOffset.MinValue;
                        if (foundApplication?.PasswordCredentials != null)
                        {
                            foreach (var passwordCredential in foundApplication?.PasswordCredentials)
                            {
                                // A secret qualifies only if it has not expired yet and ends
                                // within SpReminderDays. With 30 days, one ending in 10 days
                                // matches, but one that ended yesterday does not.
                                if (passwordCredential != null
                                         && passwordCredential.EndDateTime.HasValue
                                         && passwordCredential.EndDateTime.Value > DateTimeOffset.UtcNow
                                         && passwordCredential.EndDateTime.Value < DateTimeOffset.UtcNow.AddDays(Config.SpReminderDays))
                                {
                                    willExpireSoon = true;
                                    // If several secrets qualify, the date reported is from the
                                    // last one in iteration order.
                                    dateExpiring = passwordCredential.EndDateTime.Value;
                                }
                            }

                            if (willExpireSoon)
                            {
                                reminderSend = true;
                                // The "M" format shows only the month and day of the expiry.
                                message = message + $"The service principal for {scene.DisplayName} will expire soon ({dateExpiring:M}). Please create a new secret and update the configuration in Hydra to continue without issues.\n";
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

        // Any app that was skipped or could not be checked adds the general advice to check all
        // secrets.
        if (notAdded > 0 || checkedappIds > 0)
            message = message + $"\nPlease check that all secrets of service principals are not expiring the next time. Secrets are valid up to two years after creation. Please check all service principles in all tenants you added to Hydra and update them early.\n\nThis message will appear every {Config.SpReminderIntervalMonth} months as a reminder.";

        var reminder = await Repository.LocalSpReminderGetAsync(currentUser.Upn);

        // The message is kept and the reminder date refreshed if a secret is expiring, if no
        // record exists (empty Upn), or if the last reminder is older than
        // SpReminderIntervalMonth. With 3 months, a reminder sent 4 months ago shows again.
        // Otherwise the message is cleared.
        if (reminderSend || String.IsNullOrEmpty(reminder.Upn) || reminder.LastReminded < DateTime.UtcNow.AddMonths(-Config.SpReminderIntervalMonth))
            await Repository.LocalSpReminderAddAsync(currentUser.Upn);
        else
            message = "";

        // The text is rendered as HTML, so newlines become line breaks.
        return message.Replace("\n", "<br/>");
    }

    private async Task<IEnumerable<AzureStorageFileHandle>> AzResourceAutomationListShareFilesAsync(Guid sceneId, string resourceId64, string share)
    {
        // Failures set a 401 status on the response and return null rather than an empty list.
        if (!await WebAuthenticationHelper.IsUserAuthenticatedAsync(_httpContext, _graphServiceClient))
        {
            HttpContext.Response.StatusCode = 401; // Unauthorized
            return null;
        }

        string resourceId = resourceId64.DecodeFrom64();
        // Shortens the decoded ID to its storage-account part, so any share segment is dropped
        // before the lookup.
        resourceId = Az.GetPartsOfId(resourceId, ResourceType.StorageAccount);
        var authenticationScene = AuthenticationScenes.FirstOrDefault(n => n.Id == sceneId);
        var currentUser = await GetCurrentUserAsync(_httpContext, _graphServiceClient);
        // If no scene matches sceneId, authenticationScene is null here and no role applies.
        var role = authenticationScene == null ? RoleBasedAccessRole.None : await currentUser.GetAccessRoleBySceneIdAsync(authenticationScene.Id);
        if (role < RoleBasedAccessRole.Reader)
        {
            HttpContext.Response.StatusCode = 401; // Unauthorized
            return null;
        }

        return await FileSharesOpenFilesAsync(sceneId, resourceId, share, authenticationScene, _logger);
    }
}
