/*
 * Checks that data seeded on the server at the StandIn address comes back through the program's
 * own API clients, CDN service and backup listing. It also checks that MiniServerCertPin accepts
 * only the certificate whose thumbprint was saved. The pin is static shared state, so the pin test
 * clears it before and after.
 */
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
    public async Task Seeded_desk_lists_backups_media_and_photos_reach_the_clients()
    {
        var api = Central.Api();

        // Expects the seed to assign book 7001 to student 101; the same id names the cover image
        // fetched below.
        Assert.Contains(7001, (await new LibraryShelfClient(api).GetLibraryRecordsAsync(101))!.AssignedBookIds);
        Assert.True(HomeworkAnswerApiClient.HasOpen((await new HomeworkAnswerApiClient(api).GetMonthAsync(101, new DateTime(2026, 12, 1)))!));
        var backups = await Central.Client(Central.StandIn).GetBackupListAsync("LOCAL-ACADEMY", "academy", DeviceFingerprint.Get());
        // Assert.Single fails unless the listing holds exactly one backup, and that backup must be
        // 22 bytes.
        Assert.Equal(22, Assert.Single(backups!.Items).SizeBytes);
        Assert.NotNull(await new CdnService(api, Central.Log).GetImageBytesAsync("library/7001/cover.png"));
        Assert.NotNull(await new PointsApiClient(api).GetPhotoBytesAsync(101));
    }

    [Fact]
    public void CertPin_PassesOnlyThePinnedCertificate()
    {
        var cert = SelfSigned("CN=mini");
        var other = SelfSigned("CN=other");
        try
        {
            // Starts from no pin, so nothing matches until Save has run.
            MiniServerCertPin.Clear();
            Assert.False(MiniServerCertPin.Matches(cert));

            Assert.True(MiniServerCertPin.Save(MiniServerCertPin.ThumbprintOf(cert).ToLowerInvariant()));
            // A malformed value is refused and the earlier pin is kept, as the next check still
            // matches.
            Assert.False(MiniServerCertPin.Save("not a thumbprint"));
            Assert.True(MiniServerCertPin.Matches(cert));
            Assert.False(MiniServerCertPin.Matches(other));
        }
        finally { MiniServerCertPin.Clear(); }
    }

    /// <summary>
    /// Each call makes a fresh 2048-bit RSA key, so the two certificates get different thumbprints.
    /// Validity runs from one day back to one day ahead, so the certificate is current when it is
    /// checked.
    /// </summary>
    private static X509Certificate2 SelfSigned(string subject)
    {
        using var key = RSA.Create(2048);
        return new CertificateRequest(subject, key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
            .CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));
    }
}
