/*
 * Checks that settings and the device identity persist across loads. A corrupt file must give
 * defaults or a fresh identity.
 */
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using Org.BouncyCastle.Tls;
using Org.BouncyCastle.Tls.Crypto;
using Org.BouncyCastle.Tls.Crypto.Impl.BC;
using SendFileOverWiFi;

namespace SendFileOverWiFi.Tests;

public sealed class SettingsAndIdentityTests
{
    [Fact]
    public void SettingsSurviveARestartAndACorruptFileGivesDefaults()
    {
        var settings = new AppSettings
        {
            DisplayName = "Desk", ReceiveDirectory = "/tmp/in", Theme = "dark", Language = "pt", PreserveDates = true,
            TrustedDevices = { ["ab12"] = "Laptop" },
            PendingOutgoing = new("id", "ab12", "Laptop", [new("/tmp/a.txt", "3", new string('0', 64), "a.txt")])
        };
        settings.Save();
        // Comparing serialized JSON checks every property at once, including the nested trusted
        // devices and the pending outgoing job.
        Assert.Equal(JsonSerializer.Serialize(settings), JsonSerializer.Serialize(AppSettings.Load()));

        File.WriteAllText(Path.Combine(Scratch.DataFolder, "settings.json"), "{ not json");
        var defaults = AppSettings.Load();

        Assert.Equal(JsonSerializer.Serialize(new AppSettings()), JsonSerializer.Serialize(defaults));
    }

    [Fact]
    public void IdentityIsKeptAndACorruptOneIsReplaced()
    {
        Assert.Equal(Fingerprint(DeviceIdentity.LoadOrCreate()), Fingerprint(DeviceIdentity.LoadOrCreate()));

        File.WriteAllText(Path.Combine(Scratch.DataFolder, "tls-identity-v1.pfx"), "corrupt");
        var replaced = DeviceIdentity.LoadOrCreate();

        // Building a BouncyTlsIdentity shows the replacement container is usable. The next load
        // must return that same identity rather than create another.
        _ = new BouncyTlsIdentity(replaced);
        Assert.Equal(Fingerprint(replaced), Fingerprint(DeviceIdentity.LoadOrCreate()));
    }

    /// <summary>
    /// Loads the PKCS#12 container with DeviceIdentity.Password and wraps its DER certificate so
    /// BouncyTlsIdentity.Fingerprint can hash it.
    /// </summary>
    private static string Fingerprint(byte[] container) => BouncyTlsIdentity.Fingerprint(new Certificate(
        new TlsCertificate[] { new BcTlsCrypto().CreateCertificate(X509CertificateLoader.LoadPkcs12(container, DeviceIdentity.Password).RawData) }));
}
