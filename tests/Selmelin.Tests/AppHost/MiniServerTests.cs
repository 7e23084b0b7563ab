using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Selmelin.Shared.Academy;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Selmelin.WPF.AppHost.Extensions;
using Selmelin.WPF.AppHost.Services.Network;
using Selmelin.WPF.Common.Services.Network;
using Selmelin.WPF.CentralClient.Services.Security;

namespace Selmelin.Tests.AppHost;

public class MiniServerTests
{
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
}
