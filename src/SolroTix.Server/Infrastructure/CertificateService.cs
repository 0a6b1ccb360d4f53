/*
 * Creates a self-signed ECDSA P-256 certificate the first time the server starts and saves it as a
 * password-less .pfx in the data folder. Every later start loads that same file, so the
 * fingerprints clients pin stay the same across restarts.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace SolroTix.Server.Infrastructure;

// One self-signed certificate per server install, stored as a .pfx in the
// data folder. Clients pin its fingerprint.
public sealed class CertificateService
{
    public X509Certificate2 Certificate { get; }
    public string CertSha256 { get; }   // hex, leaf certificate
    public string SpkiSha256 { get; }   // base64, public key

    public CertificateService(AppPaths paths)
    {
        var pfx = Path.Combine(paths.DataDir, "server-cert.pfx");
        if (!File.Exists(pfx))
            File.WriteAllBytes(pfx, CreateSelfSigned());

        Certificate = X509CertificateLoader.LoadPkcs12FromFile(pfx, null, X509KeyStorageFlags.DefaultKeySet);
        // CertSha256 is lowercase hex of the SHA-256 of the whole DER certificate. SpkiSha256 is
        // base64 of the hash of the public key alone.
        CertSha256 = Convert.ToHexString(SHA256.HashData(Certificate.RawData)).ToLowerInvariant();
        SpkiSha256 = Convert.ToBase64String(SHA256.HashData(Certificate.PublicKey.ExportSubjectPublicKeyInfo()));
    }

    private static byte[] CreateSelfSigned()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var request = new CertificateRequest("CN=SolroTix", key, HashAlgorithmName.SHA256);

        // Critical and not a certificate authority, so this certificate cannot be used to sign
        // other certificates.
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(
            X509KeyUsageFlags.DigitalSignature, true));
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(
            [new Oid("1.3.6.1.5.5.7.3.1")], false)); // serverAuth
        var san = new SubjectAlternativeNameBuilder();
        san.AddDnsName("localhost");
        san.AddDnsName("solrotix");
        request.CertificateExtensions.Add(san.Build());

        // Backdated one day so a client whose clock runs slightly behind still sees it as valid. A
        // new one is made only when the .pfx file is missing.
        using var cert = request.CreateSelfSigned(
            DateTimeOffset.UtcNow.AddDays(-1),
            DateTimeOffset.UtcNow.AddYears(30));
        return cert.Export(X509ContentType.Pfx);
    }
}
