/*
 * Checks Tools helpers on fixed strings, with no database or running stack: taking parts out of
 * resource ids, and Base64 encoding and decoding, including the URL-safe form.
 */
using HydraShared;
using HydraShared.Entities;
using Xunit;

namespace Portal.Tests;

public class ToolsTests
{
    const string ShareId = "/subscriptions/s1/resourceGroups/rg1/providers/Microsoft.Storage/storageAccounts/acc1/fileServices/default/shares/profiles";

    [Fact]
    public void ResourceIdPartsFollowTheSegmentRule()
    {
        const string session = "/subscriptions/s1/resourceGroups/rg1/providers/Microsoft.DesktopVirtualization/hostpools/hp1/sessionhosts/vm1.contoso/usersessions/3";
        // The expected values match splitting the id on '/', with the empty text before the
        // leading slash as segment 0: segment 8 is hp1, segment 10 the host, segment 12 the
        // session.
        Assert.Equal("hp1", Tools.Az.GetPartOfId(session, 8));
        Assert.Equal("vm1.contoso", Tools.Az.GetPartOfId(session, 10));
        Assert.Equal("3", Tools.Az.GetPartOfId(session, 12));
        Assert.Equal("acc1", Tools.Az.GetPartOfId(ShareId, ResourceType.StorageAccount));
        Assert.Equal("profiles", Tools.Az.GetPartOfId(ShareId, ResourceType.StorageAccountFileShare));
        // GetPartsOfId keeps the id up to and including the storage account name and drops the
        // file service and share.
        Assert.Equal("/subscriptions/s1/resourceGroups/rg1/providers/Microsoft.Storage/storageAccounts/acc1", Tools.Az.GetPartsOfId(ShareId, ResourceType.StorageAccount));
        Assert.Equal("rg1", Tools.Az.GetResourceGroupFromId(ShareId));
        Assert.Equal("s1", Tools.Az.GetSubscriptionFromId(ShareId));
    }

    [Fact]
    public void Base64RoundTripsAndAcceptsUrlSafeForm()
    {
        Assert.Equal(ShareId, Tools.EncodeTo64(ShareId).DecodeFrom64());
        // '??>>' encodes to Pz8+Pg==, which holds a '+'. Its URL-safe form Pz8-Pg, with '-' for
        // '+', '_' for '/' and no padding, must still decode.
        var urlSafe = Tools.EncodeTo64("??>>").Replace('+', '-').Replace('/', '_').TrimEnd('=');
        Assert.Equal("??>>", urlSafe.DecodeFrom64());
    }
}
