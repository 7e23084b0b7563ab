using Selmelin.WPF.CentralClient.Services.Security;

namespace Selmelin.Tests.AppHost;

/// <summary>Central-server calls and device activation against the stand-in server on 127.0.0.1:5080 (started by .ci/run).</summary>
public class CentralClientTests
{
    private const string Code = "LOCAL-ACADEMY";

    [Fact]
    public async Task Activation_RefusedByServer_DeviceStaysUnactivated()
    {
        const string appType = "apphost-test-refused";
        var result = await Central.Client(Central.StandIn, appType).ActivateAsync("ANY-CODE", appType, DeviceFingerprint.Get());

        Assert.NotNull(result);
        Assert.False(result.Success);
        Assert.False(ActivationStore.IsActivated(appType));
    }
}
