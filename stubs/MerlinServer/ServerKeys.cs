// Stand-in for the Merlin.net API, the CDN and the content server: its keys and the cryptography of the calls
// (certificates it issues, signatures it makes and checks, the app's EC-encrypted session records it opens).
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Org.BouncyCastle.Asn1.Nist;
using Org.BouncyCastle.Pkcs;

namespace Stubs.Merlin;

internal sealed class ServerKeys
{
    private static readonly X509KeyUsageFlags IssuedKeyUsage = X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyAgreement;

    /// <summary>The CA that signs the app's identity certificates.</summary>
    public X509Certificate2 Ca { get; }

    /// <summary>The server's EC key ("AliasMerlinDotNetAuthPublicKey" on the app's side).</summary>
    public X509Certificate2 Auth { get; }

    /// <summary>The self-signed TLS certificate for 127.0.0.1, the same at every start.</summary>
    public X509Certificate2 Tls { get; }

    public string TlsPin { get; }

    /// <summary>Keys from the PKCS#12 of an earlier server's CA and auth certificates, else new ones.</summary>
    public ServerKeys(byte[] ca, byte[] auth)
    {
        Ca = ca != null ? X509CertificateLoader.LoadPkcs12(ca, null, X509KeyStorageFlags.Exportable) : NewCertificate("CN=Merlin.net stand-in CA", true);
        Auth = auth != null ? X509CertificateLoader.LoadPkcs12(auth, null, X509KeyStorageFlags.Exportable) : NewCertificate("CN=Merlin.net stand-in auth", false);

        // Self-signed (issuer = subject): Web.cs accepts a pinned certificate's chain errors only then. It is fixed
        // (tls.pem), so that the app's settings can pin it
        using var tlsPem = new StreamReader(typeof(ServerKeys).Assembly.GetManifestResourceStream("tls.pem"));
        var pem = tlsPem.ReadToEnd();
        Tls = Persist(X509Certificate2.CreateFromPem(pem, pem));
        TlsPin = Convert.ToBase64String(SHA256.HashData(Tls.PublicKey.ExportSubjectPublicKeyInfo()));
    }

    /// <summary>Base64 SHA256withECDSA (DER) of the UTF-8 of a text, by the server's key.</summary>
    public string Sign(string text)
    {
        using var key = Auth.GetECDsaPrivateKey();
        return Convert.ToBase64String(key.SignData(System.Text.Encoding.UTF8.GetBytes(text), HashAlgorithmName.SHA256,
            DSASignatureFormat.Rfc3279DerSequence));
    }

    /// <summary>Checks the app's base64 SHA256withECDSA (DER) of the UTF-8 of a text against a public key.</summary>
    public static bool Verify(ECDsa publicKey, string text, string signature)
    {
        try
        {
            return publicKey.VerifyData(System.Text.Encoding.UTF8.GetBytes(text ?? ""), Convert.FromBase64String(signature ?? ""),
                HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);
        }
        catch (FormatException)
        {
            return false;
        }
    }

    /// <summary>
    /// Signs the app's PKCS#10 request (base64 DER, EC P-256, SHA256withECDSA, CN = azureId) with the CA; null if
    /// the request is unreadable, its signature wrong, or its subject another.
    /// </summary>
    public X509Certificate2 Issue(string pkcs10Base64, string azureId, int validityDays)
    {
        Pkcs10CertificationRequest request;
        try
        {
            request = new Pkcs10CertificationRequest(Convert.FromBase64String(pkcs10Base64));
            if (!request.Verify())
            {
                return null;
            }
        }
        catch (Exception ex) when (ex is FormatException || ex is ArgumentException || ex is InvalidOperationException
                                   || ex is Org.BouncyCastle.Security.GeneralSecurityException || ex is IOException)
        {
            return null;
        }

        var info = request.GetCertificationRequestInfo();
        if (info.Subject.ToString() != "CN=" + azureId)
        {
            return null;
        }

        var publicKey = PublicKey.CreateFromSubjectPublicKeyInfo(info.SubjectPublicKeyInfo.GetEncoded(), out _);
        var certificateRequest = new CertificateRequest(new X500DistinguishedName("CN=" + azureId), publicKey, HashAlgorithmName.SHA256);
        certificateRequest.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
        certificateRequest.CertificateExtensions.Add(new X509KeyUsageExtension(IssuedKeyUsage, true));
        certificateRequest.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.2") }, false));
        var now = DateTimeOffset.UtcNow;
        return certificateRequest.Create(Ca, now.AddMinutes(-5), now.AddDays(validityDays), RandomNumberGenerator.GetBytes(16));
    }

    /// <summary>Whether a certificate was issued by the CA and is valid now.</summary>
    public bool IsIssued(X509Certificate2 certificate)
    {
        using var chain = new X509Chain();
        chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
        chain.ChainPolicy.CustomTrustStore.Add(Ca);
        chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
        return chain.Build(certificate);
    }

    /// <summary>
    /// The app's EC public key from its raw point (base64; what Security.EcRawPublicKey gives) or SubjectPublicKeyInfo.
    /// </summary>
    public static ECParameters? AppPublicKey(string base64)
    {
        try
        {
            var bytes = Convert.FromBase64String(base64 ?? "");
            if (bytes.Length > 0 && bytes[0] == 0x30)
            {
                using var key = ECDsa.Create();
                key.ImportSubjectPublicKeyInfo(bytes, out _);
                return key.ExportParameters(false);
            }

            var point = NistNamedCurves.GetByName("P-256").Curve.DecodePoint(bytes).Normalize();
            return new ECParameters
            {
                Curve = ECCurve.NamedCurves.nistP256,
                Q = new ECPoint { X = point.AffineXCoord.GetEncoded(), Y = point.AffineYCoord.GetEncoded() }
            };
        }
        catch (Exception ex) when (ex is FormatException || ex is ArgumentException || ex is CryptographicException)
        {
            return null;
        }
    }

    /// <summary>
    /// Opens items the app encrypted with Security.EcEncrypt("AliasAppEcKeyPair", "AliasMerlinDotNetAuthPublicKey", ...):
    /// key = SHA-256(00000001 ‖ Z ‖ randomSeed), Z the ECDH secret of the server's key and the app's; each item
    /// is IV (12) ‖ AES-GCM ciphertext ‖ tag (16). Throws CryptographicException if an item does not open.
    /// </summary>
    public byte[][] EcDecrypt(ECParameters appPublicKey, byte[] randomSeed, params byte[][] items)
    {
        using var ours = ECDiffieHellman.Create(Auth.GetECDsaPrivateKey().ExportParameters(true));
        using var theirs = ECDiffieHellman.Create(appPublicKey);
        var z = ours.DeriveRawSecretAgreement(theirs.PublicKey);
        var key = SHA256.HashData(new byte[] { 0, 0, 0, 1 }.Concat(z).Concat(randomSeed).ToArray());
        return items.Select(item => AesGcmDecrypt(key, item)).ToArray();
    }

    /// <summary>Opens IV (12) ‖ AES-GCM ciphertext ‖ tag (16) with a key.</summary>
    public static byte[] AesGcmDecrypt(byte[] key, byte[] item)
    {
        if (item.Length < 28)
        {
            throw new CryptographicException("Encrypted item too short");
        }

        var plain = new byte[item.Length - 28];
        using var aes = new AesGcm(key, 16);
        aes.Decrypt(item.AsSpan(0, 12), item.AsSpan(12, item.Length - 28), item.AsSpan(item.Length - 16), plain);
        return plain;
    }

    /// <summary>A new self-signed EC P-256 certificate: the CA, or the server's auth key.</summary>
    private static X509Certificate2 NewCertificate(string subject, bool ca)
    {
        var now = DateTimeOffset.UtcNow;
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var request = new CertificateRequest(subject, key, HashAlgorithmName.SHA256);
        if (ca)
        {
            request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        }

        request.CertificateExtensions.Add(new X509KeyUsageExtension(ca ? X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign : IssuedKeyUsage, true));
        return Persist(request.CreateSelfSigned(now.AddDays(-1), now.AddYears(10)));
    }

    // A certificate with an ephemeral key does not serve TLS everywhere; a PKCS#12 round trip keeps the key
    private static X509Certificate2 Persist(X509Certificate2 certificate)
    {
        using (certificate)
        {
            return X509CertificateLoader.LoadPkcs12(certificate.Export(X509ContentType.Pfx), null, X509KeyStorageFlags.Exportable);
        }
    }
}
