/*
 * Loads a device's PKCS#12 key and certificate and uses them for mutually authenticated Bouncy
 * Castle TLS 1.3 connections, on either the client or the server side. Each side presents the
 * certificate, records a SHA-256 fingerprint of the peer's public key in PeerFingerprint, and
 * derives a four-character code in Sas from exported keying material once the handshake completes.
 * Both ends export from the same session, so their codes match and users can compare them. Callers
 * should read these properties only after the handshake.
 */
using System.Net.Sockets;
using System.Security.Cryptography;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Tls;
using Org.BouncyCastle.Tls.Crypto;
using Org.BouncyCastle.Tls.Crypto.Impl.BC;
using Org.BouncyCastle.X509;
using HashAlgorithm = Org.BouncyCastle.Tls.HashAlgorithm;

namespace SendFileOverWiFi;

internal sealed class BouncyTlsIdentity
{
    private readonly AsymmetricKeyParameter privateKey;
    private readonly X509Certificate certificate;

    internal BouncyTlsIdentity(byte[] container)
    {
        Pkcs12Store store = new Pkcs12StoreBuilder().Build();
        using MemoryStream stream = new(container);
        // Picks the first alias that holds a private key. A container with only certificates
        // throws.
        store.Load(stream, DeviceIdentity.Password.ToCharArray());
        string? alias = null;
        foreach (string candidate in store.Aliases)
        {
            if (store.IsKeyEntry(candidate))
            {
                alias = candidate;
                break;
            }
        }
        if (alias == null) throw new InvalidOperationException("Локальная TLS-идентичность не содержит закрытый ключ");
        privateKey = store.GetKey(alias).Key;
        certificate = store.GetCertificate(alias).Certificate;
    }

    /// <summary>
    /// Sends only this one certificate, with no chain. TLS 1.3 requires the entry-based form with
    /// an empty request context; older versions use the plain certificate list.
    /// </summary>
    internal Certificate CertificateFor(TlsContext context)
    {
        TlsCertificate tlsCertificate = context.Crypto.CreateCertificate(certificate.GetEncoded());
        if (TlsUtilities.IsTlsV13(context))
        {
            return new Certificate(TlsUtilities.EmptyBytes, new CertificateEntry[]
            {
                new(tlsCertificate, null)
            });
        }

        return new Certificate(new TlsCertificate[] { tlsCertificate });
    }

    /// <summary>
    /// Both TLS classes below construct with BcTlsCrypto, so the cast succeeds for them. Both pass
    /// ECDSA with SHA-256 as the algorithm.
    /// </summary>
    internal TlsCredentialedSigner SignerFor(TlsContext context, SignatureAndHashAlgorithm algorithm)
    {
        BcTlsCrypto crypto = context.Crypto as BcTlsCrypto ?? throw new NotSupportedException("Требуется Bouncy Castle TLS crypto");
        return new BcDefaultTlsCredentialedSigner(
            new TlsCryptoParameters(context),
            crypto,
            privateKey,
            CertificateFor(context),
            algorithm);
    }

    /// <summary>
    /// Hashes the DER SubjectPublicKeyInfo of the first certificate in the chain, giving 64
    /// lowercase hex characters. The fingerprint therefore stays the same as long as the key is
    /// reused, even if the certificate is reissued.
    /// </summary>
    internal static string Fingerprint(Certificate chain)
    {
        if (chain == null || chain.IsEmpty) throw new InvalidOperationException("TLS-партнёр не предоставил сертификат");
        X509Certificate certificate = new X509CertificateParser().ReadCertificate(chain.GetCertificateAt(0).GetEncoded());
        byte[] encodedPublicKey = SubjectPublicKeyInfoFactory.CreateSubjectPublicKeyInfo(
            certificate.GetPublicKey()).GetEncoded();
        return Convert.ToHexString(SHA256.HashData(encodedPublicKey)).ToLowerInvariant();
    }
}

internal sealed class SendFileTlsClient : DefaultTlsClient, TlsAuthentication
{
    private readonly BouncyTlsIdentity identity;
    internal string? PeerFingerprint { get; private set; }
    internal string? Sas { get; private set; }

    internal SendFileTlsClient(BouncyTlsIdentity identity) : base(new BcTlsCrypto()) => this.identity = identity;

    /// <summary>
    /// Only TLS 1.3 is offered, with the two listed suites, filtered to those the crypto provider
    /// supports.
    /// </summary>
    protected override ProtocolVersion[] GetSupportedVersions() => new[] { ProtocolVersion.TLSv13 };
    protected override int[] GetSupportedCipherSuites() => TlsUtilities.GetSupportedCipherSuites(
        Crypto, new[] { CipherSuite.TLS_AES_128_GCM_SHA256, CipherSuite.TLS_CHACHA20_POLY1305_SHA256 });
    public override TlsAuthentication GetAuthentication() => this;

    /// <summary>
    /// Only records the fingerprint. Apart from an empty chain, which makes Fingerprint throw, no
    /// certificate is refused here.
    /// </summary>
    public void NotifyServerCertificate(TlsServerCertificate certificate)
    {
        PeerFingerprint = BouncyTlsIdentity.Fingerprint(certificate.Certificate);
    }

    public TlsCredentials GetClientCredentials(CertificateRequest request)
    {
        return identity.SignerFor(m_context, new SignatureAndHashAlgorithm(
            HashAlgorithm.sha256, SignatureAlgorithm.ecdsa));
    }

    public override void NotifyHandshakeComplete()
    {
        base.NotifyHandshakeComplete();
        byte[] material = m_context.ExportKeyingMaterial(
            "EXPORTER-SendFile-v1-SAS", Array.Empty<byte>(), 32);
        // Packs 20 bits: all of bytes 0 and 1 and the top four bits of byte 2. For bytes 12 34 56
        // (hex) the value is 0x12345.
        int value = (material[0] << 12) | (material[1] << 4) | (material[2] >> 4);
        const string alphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";
        // Splits the 20 bits into four 5-bit indexes into the 32-character alphabet. 0x12345 gives
        // indexes 2, 8, 26 and 5, which spell "28T5".
        Sas = $"{alphabet[(value >> 15) & 31]}{alphabet[(value >> 10) & 31]}{alphabet[(value >> 5) & 31]}{alphabet[value & 31]}";
    }
}

internal sealed class SendFileTlsServer : DefaultTlsServer
{
    private readonly BouncyTlsIdentity identity;
    internal string? PeerFingerprint { get; private set; }
    internal string? Sas { get; private set; }

    internal SendFileTlsServer(BouncyTlsIdentity identity) : base(new BcTlsCrypto()) => this.identity = identity;

    protected override ProtocolVersion[] GetSupportedVersions() => new[] { ProtocolVersion.TLSv13 };
    protected override int[] GetSupportedCipherSuites() => TlsUtilities.GetSupportedCipherSuites(
        Crypto, new[] { CipherSuite.TLS_AES_128_GCM_SHA256, CipherSuite.TLS_CHACHA20_POLY1305_SHA256 });

    /// <summary>
    /// Asking for a client certificate makes the client send one, so NotifyClientCertificate
    /// receives it. An empty one makes Fingerprint throw.
    /// </summary>
    public override CertificateRequest GetCertificateRequest()
    {
        return new CertificateRequest(
            TlsUtilities.EmptyBytes,
            TlsUtilities.GetDefaultSupportedSignatureAlgorithms(m_context),
            null,
            null);
    }

    public override void NotifyClientCertificate(Certificate certificate)
    {
        PeerFingerprint = BouncyTlsIdentity.Fingerprint(certificate);
    }

    public override TlsCredentials GetCredentials()
    {
        return identity.SignerFor(m_context, new SignatureAndHashAlgorithm(
            HashAlgorithm.sha256, SignatureAlgorithm.ecdsa));
    }

    public override void NotifyHandshakeComplete()
    {
        base.NotifyHandshakeComplete();
        byte[] material = m_context.ExportKeyingMaterial(
            "EXPORTER-SendFile-v1-SAS", Array.Empty<byte>(), 32);
        // Uses the same export label and bit packing as the client, which is what makes both ends
        // show the same code.
        int value = (material[0] << 12) | (material[1] << 4) | (material[2] >> 4);
        const string alphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";
        Sas = $"{alphabet[(value >> 15) & 31]}{alphabet[(value >> 10) & 31]}{alphabet[(value >> 5) & 31]}{alphabet[value & 31]}";
    }
}
