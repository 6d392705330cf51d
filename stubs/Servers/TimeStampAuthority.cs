// Stand-in for a time-stamping authority (TSA_URL): RFC 3161 answers made with BouncyCastle's generators.
namespace VelvaNia.Core.Servers;

using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Tsp;
using Org.BouncyCastle.X509.Store;

public class TimeStampAuthority
{
    private readonly TimeStampTokenGenerator tokens;

    /// <summary>
    /// Makes the time-stamping certificate (extended key usage timeStamping, critical).
    /// </summary>
    public TimeStampAuthority()
    {
        var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=TSA", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.8") }, true));
        var certificate = DotNetUtilities.FromX509Certificate(request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(5)));
        tokens = new TimeStampTokenGenerator(DotNetUtilities.GetKeyPair(key).Private, certificate, TspAlgorithms.Sha256, "1.3.6.1.4.1.99999.1");
        tokens.SetCertificates(X509StoreFactory.Create("Certificate/Collection", new X509CollectionStoreParameters(new[] { certificate })));
    }

    /// <summary>
    /// Answers a DER time-stamp request with a DER time-stamp response.
    /// </summary>
    public byte[] Stamp(byte[] request)
    {
        var generator = new TimeStampResponseGenerator(tokens, TspAlgorithms.Allowed);
        return generator.Generate(new TimeStampRequest(request), new BigInteger(64, new SecureRandom()), DateTime.UtcNow).GetEncoded();
    }
}
