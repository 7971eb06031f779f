/*
 * Returns the PFX bytes of a self-signed ECDSA certificate kept under the user's local application
 * data folder. A saved file is reused while it opens, holds a private key and stays valid for more
 * than a day; otherwise a new certificate is made and saved. Everything runs under one lock, so
 * concurrent callers in the process never make two identities at once.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace SendFileOverWiFi;

/// <summary>Self-signed identity for the encrypted local channel.</summary>
internal static class DeviceIdentity
{
    /// <summary>
    /// The PFX is exported and reopened with this password, so any caller opening the returned
    /// bytes must use it as well.
    /// </summary>
    internal const string Password = "sendfile-over-wifi-local-v1";
    static readonly object gate = new();
    static readonly string directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SendFile over WiFi");
    static readonly string path = Path.Combine(directory, "tls-identity-v1.pfx");

    internal static byte[] LoadOrCreate()
    {
        lock (gate)
        {
            try
            {
                if (File.Exists(path))
                {
                    byte[] bytes = File.ReadAllBytes(path);
                    using X509Certificate2 existing = new(bytes, Password, X509KeyStorageFlags.EphemeralKeySet);
                    // Reuse needs a private key and more than a day of remaining validity; a
                    // certificate expiring in twelve hours falls through and is replaced.
                    if (existing.HasPrivateKey && existing.NotAfter > DateTimeOffset.UtcNow.AddDays(1)) return bytes;
                }
            }
            catch
            {
                // A file that cannot be read or opened, for example corrupt data, is deleted; a
                // failed delete is ignored because the move below overwrites it.
                try { File.Delete(path); } catch { }
            }
            Directory.CreateDirectory(directory);
            using ECDsa key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
            // The certificate is a non-CA leaf limited to digital signatures; its validity starts
            // five minutes back, so a peer whose clock runs slightly behind still accepts it.
            CertificateRequest request = new("CN=SendFile over WiFi", key, HashAlgorithmName.SHA256);
            request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
            request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature, true));
            request.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(request.PublicKey, false));
            using X509Certificate2 created = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddMinutes(-5), DateTimeOffset.UtcNow.AddYears(10));
            byte[] exported = created.Export(X509ContentType.Pfx, Password);
            // The bytes are written to a side file and then moved over the target, so the target
            // path never holds a half-written PFX.
            string temporary = path + ".tmp";
            File.WriteAllBytes(temporary, exported);
            File.Move(temporary, path, true);
            return exported;
        }
    }
}
