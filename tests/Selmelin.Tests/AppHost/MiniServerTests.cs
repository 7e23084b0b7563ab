using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Selmelin.Shared.Academy;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Selmelin.WPF.AppHost.Extensions;
using Selmelin.WPF.AppHost.Services.Network;
using Selmelin.WPF.Common.Services.Network;
using Selmelin.WPF.Common.Services.Network.ApiClients;
using Selmelin.WPF.CentralClient.Services.Security;

namespace Selmelin.Tests.AppHost;

public class MiniServerTests
{
    [Fact]
    public void ApiService_TakesTheConfiguredAddress_WhenNothingWasDiscovered()
    {
        var services = new ServiceCollection();
        services.AddSingleton<IConfiguration>(new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["CentralServerBaseUrl"] = Central.StandIn,
            ["MiniServerBaseUrl"] = Central.StandIn,
        }).Build());
        services.AddHostInfrastructure("teacher");

        var api = services.BuildServiceProvider().GetRequiredService<IApiService>();

        Assert.Equal(new Uri(MiniServerPorts.BaseUrl("127.0.0.1")), api.BaseAddress);
    }

    [Fact]
    public async Task Seeded_desk_lists_backups_media_and_photos_reach_the_clients()
    {
        var api = Central.Api();

        Assert.Contains(7001, (await new LibraryShelfClient(api).GetLibraryRecordsAsync(101))!.AssignedBookIds);
        Assert.True(HomeworkAnswerApiClient.HasOpen((await new HomeworkAnswerApiClient(api).GetMonthAsync(101, new DateTime(2026, 12, 1)))!));
        var backups = await Central.Client(Central.StandIn).GetBackupListAsync("LOCAL-ACADEMY", "academy", DeviceFingerprint.Get());
        Assert.Equal(22, Assert.Single(backups!.Items).SizeBytes);
        Assert.NotNull(await new CdnService(api, Central.Log).GetImageBytesAsync("library/7001/cover.png"));
        Assert.NotNull(await new PointsApiClient(api).GetPhotoBytesAsync(101));
    }

    [Theory]
    [InlineData("127.0.0.1", "127.0.0.1")]
    [InlineData(" http://127.0.0.1:5080/ ", "127.0.0.1")]
    [InlineData("ftp://127.0.0.1", null)]
    [InlineData("", null)]
    public void AddressStore_KeepsOnlyTheHost(string raw, string? host)
        => Assert.Equal(host is null ? null : MiniServerPorts.BaseUrl(host), MiniServerAddressStore.Normalize(raw));

    [Fact]
    public void CertPin_PassesOnlyThePinnedCertificate()
    {
        var cert = SelfSigned("CN=mini");
        var other = SelfSigned("CN=other");
        try
        {
            MiniServerCertPin.Clear();
            Assert.False(MiniServerCertPin.Matches(cert));

            Assert.True(MiniServerCertPin.Save(MiniServerCertPin.ThumbprintOf(cert).ToLowerInvariant()));
            Assert.False(MiniServerCertPin.Save("not a thumbprint"));
            Assert.True(MiniServerCertPin.Matches(cert));
            Assert.False(MiniServerCertPin.Matches(other));
        }
        finally { MiniServerCertPin.Clear(); }
    }

    private static X509Certificate2 SelfSigned(string subject)
    {
        using var key = RSA.Create(2048);
        return new CertificateRequest(subject, key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
            .CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));
    }

    [Theory]
    [InlineData("OK", false, false)]
    [InlineData("WARN", false, false)]
    [InlineData("suspended", true, false)]
    [InlineData("SEIZED", true, false)]
    [InlineData("CLOSED", true, true)]
    public void AcademyLock_StatusDecidesLockAndContentDrop(string status, bool locked, bool drop)
    {
        Assert.Equal(locked, AcademyLockPolicy.IsLocked(status));
        Assert.Equal(drop, AcademyLockPolicy.ShouldDropContent(status));
    }
}
