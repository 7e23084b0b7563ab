using Selmelin.WPF.CentralClient.Services.Security;

namespace Selmelin.Tests.AppHost;

/// <summary>Central-server calls and device activation against the stand-in server on 127.0.0.1:5080 (started by .ci/run).</summary>
public class CentralClientTests
{
    private const string Code = "LOCAL-ACADEMY";

    [Fact]
    public async Task Notices_AreReadBack_WithTheReadMark()
    {
        var central = Central.Client(Central.StandIn);

        var list = await central.GetNoticesAsync(Code, "academy", DeviceFingerprint.Get());
        Assert.True(list.Success);
        var notice = Assert.Single(list.Notices);
        Assert.Equal("Welcome", notice.Title);

        Assert.True((await central.MarkNoticeReadAsync(Code, "academy", DeviceFingerprint.Get(), notice.NoticeId)).Success);
        var again = await central.GetNoticesAsync(Code, "academy", DeviceFingerprint.Get());
        Assert.True(again.Notices.Single().IsRead);
    }

    [Fact]
    public async Task Activation_RefusedByServer_DeviceStaysUnactivated()
    {
        const string appType = "apphost-test-refused";
        var result = await Central.Client(Central.StandIn, appType).ActivateAsync("ANY-CODE", appType, DeviceFingerprint.Get());

        Assert.NotNull(result);
        Assert.False(result.Success);
        Assert.False(ActivationStore.IsActivated(appType));
    }

    [Theory]
    [InlineData(true, true, true)]
    [InlineData(false, true, false)]
    [InlineData(true, false, false)]
    public void IsActivated_OnlyForThisDeviceAndAppType(bool thisDevice, bool sameAppType, bool expected)
    {
        const string appType = "apphost-test-store";
        var fingerprint = thisDevice ? DeviceFingerprint.Get() : new string('0', 64);
        var recordType = sameAppType ? appType : "other";
        try
        {
            Assert.True(Selmelin.Shared.Security.ActivationFile.WriteJson(appType,
                System.Text.Json.JsonSerializer.Serialize(new ActivationInfo(recordType, fingerprint, 1, "A", DateTime.Now, "C"))));
            Assert.Equal(expected, ActivationStore.IsActivated(appType));
        }
        finally { ActivationStore.Clear(appType); }
    }
}
