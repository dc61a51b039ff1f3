using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Cytebex.Core.Repository;
using Cytebex.Platform.Security;
using Org.BouncyCastle.Pkcs;

namespace Cytebex.Tests;

public class SecurityTests
{
    private static readonly byte[] Message = "session record 123".Select(c => (byte)c).ToArray();

    [Theory]
    [InlineData(KeyStorage.Android)]
    [InlineData(KeyStorage.Biometric)]
    [InlineData(KeyStorage.App)]
    public void AesRoundTripsWithItsKeyAndFailsWithAnother(KeyStorage keyStorage)
    {
        TestApp.Start();
        var security = ServiceUtil.Get<ISecurity>();

        var encrypted = security.AesEncrypt(keyStorage, "AliasOne", Message).EncryptedBytes;
        security.AesEncrypt(keyStorage, "AliasTwo", Message);

        Assert.NotEqual(Message, encrypted);
        Assert.Equal(Message, security.AesDecrypt(keyStorage, "AliasOne", encrypted));
        Assert.Throws<DecryptionException>(() => security.AesDecrypt(keyStorage, "AliasTwo", encrypted));
    }

    [Fact]
    public void OneTimeEncryptionReturnsItsKey()
    {
        TestApp.Start();
        var security = ServiceUtil.Get<ISecurity>();

        var result = (OneTimeEncryptionResult)security.AesEncrypt(KeyStorage.Temporary, null, Message);

        var bytes = result.EncryptedBytes;
        var plain = new byte[bytes.Length - 12 - 16];
        using var aes = new AesGcm(result.Key, 16);
        aes.Decrypt(bytes[..12], bytes[12..^16], bytes[^16..], plain);
        Assert.Equal(Message, plain);
        Assert.Throws<DecryptionException>(() => security.AesDecrypt(KeyStorage.Temporary, null, bytes));
    }

    [Fact]
    public void EcEncryptionRoundTripsAndSignatureVerifiesWithTheAppsPublicKey()
    {
        TestApp.Start();
        var security = ServiceUtil.Get<ISecurity>();
        using var peer = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var peerCertificate = new CertificateRequest("CN=peer", peer, HashAlgorithmName.SHA256)
            .CreateSelfSigned(DateTimeOffset.Now, DateTimeOffset.Now.AddDays(1));
        security.SaveCertificate("AliasPeer", peerCertificate.ExportCertificatePem());

        var encrypted = security.EcEncrypt("AliasAppEcKeyPair", "AliasPeer", new[] { Message });
        var signature = security.Sign("AliasAppEcKeyPair", Message);

        Assert.Equal(Message, security.EcDecrypt("AliasAppEcKeyPair", "AliasPeer", encrypted.RandomSeed, encrypted.EncryptedData[0]));
        using var app = AppPublicKey(security, "AliasAppEcKeyPair");
        Assert.True(app.VerifyData(Message, signature, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence));
        Assert.False(app.VerifyData(Message.Reverse().ToArray(), signature, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence));
        // The raw private key has the fixed length of the curve, whatever its leading bits
        Assert.All(Enumerable.Range(0, 16), i => Assert.Equal(32, security.EcPrivateKey("AliasRaw" + i).Length));
    }

    [Fact]
    public void CertificateRequestCarriesTheAzureIdAndTheAppsKey()
    {
        TestApp.Start();
        var security = ServiceUtil.Get<ISecurity>();

        var request = new Pkcs10CertificationRequest(
            Convert.FromBase64String(security.KeyPairPkcs10("AliasPatientAppIdentityRecord", "azure-42")));

        Assert.True(request.Verify());
        Assert.Equal("CN=azure-42", request.GetCertificationRequestInfo().Subject.ToString());
        using var app = AppPublicKey(security, "AliasPatientAppIdentityRecord");
        Assert.Equal(app.ExportSubjectPublicKeyInfo(), request.GetCertificationRequestInfo().SubjectPublicKeyInfo.GetEncoded());
        Assert.Null(security.KeyPairPkcs10("AliasPatientAppIdentityRecord", string.Empty));
    }

    [Fact]
    public void VerifySignatureAcceptsOnlyAGoodSignature()
    {
        TestApp.Start();
        using var rsa = RSA.Create(2048);
        var certificatePem = new CertificateRequest("CN=merlin", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
            .CreateSelfSigned(DateTimeOffset.Now, DateTimeOffset.Now.AddDays(1)).ExportCertificatePem();
        var signature = rsa.SignData(Message, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var security = ServiceUtil.Get<ISecurity>();

        Assert.True(security.VerifySignature(certificatePem, Message, signature));
        Assert.False(security.VerifySignature(certificatePem, Message.Append((byte)0).ToArray(), signature));
    }

    private static ECDsa AppPublicKey(ISecurity security, string alias)
    {
        var point = Convert.FromBase64String(security.EcRawPublicKey(alias));
        return ECDsa.Create(new ECParameters
        {
            Curve = ECCurve.NamedCurves.nistP256,
            Q = new ECPoint { X = point[1..33], Y = point[33..] }
        });
    }
}
