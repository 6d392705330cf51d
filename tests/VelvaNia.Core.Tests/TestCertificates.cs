// Tests set IndecopiService.store and environment variables, so they run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace VelvaNia.Core.Tests;

using System;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Org.BouncyCastle.Security;
using X509Certificate = Org.BouncyCastle.X509.X509Certificate;

/// <summary>
/// Certificates made for the tests.
/// </summary>
internal static class TestCertificates
{
    /// <summary>
    /// Passing this usage to Make also adds a basic constraints extension that marks the
    /// certificate as a CA.
    /// </summary>
    public const X509KeyUsageFlags CA = X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign;

    /// <summary>
    /// A certificate for CN=cn, self-signed when no issuer is given.
    /// </summary>
    public static X509Certificate2 Make(string cn, X509Certificate2 issuer = null,
        X509KeyUsageFlags usage = X509KeyUsageFlags.DigitalSignature, AsymmetricAlgorithm key = null,
        bool sha1 = false, DateTimeOffset? notBefore = null, DateTimeOffset? notAfter = null, string crlUrl = null, string caIssuersUrl = null)
    {
        // A non-RSA key can be passed, but then an issuer is required, because a self-signed
        // certificate casts the key to RSA to sign itself.
        key ??= RSA.Create(2048);
        var request = new CertificateRequest(new X500DistinguishedName($"CN={cn}"), new PublicKey(key),
            HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        // Both extensions are added to every certificate; the key usage is marked critical.
        request.CertificateExtensions.Add(new X509KeyUsageExtension(usage, true));
        request.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(request.PublicKey, false));
        if (usage.HasFlag(X509KeyUsageFlags.KeyCertSign))
        {
            // Marks the certificate as a CA with no path length limit, as a critical extension.
            request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        }
        if (crlUrl != null)
        {
            request.CertificateExtensions.Add(CertificateRevocationListBuilder.BuildCrlDistributionPointExtension(new[] { crlUrl }));
        }
        if (caIssuersUrl != null)
        {
            // Only a CA issuers location is written, with no OCSP location.
            request.CertificateExtensions.Add(new X509AuthorityInformationAccessExtension(null, new[] { caIssuersUrl }));
        }
        // An issued certificate is signed with the issuer's key, and a self-signed one with its
        // own key.
        var issuerKey = issuer?.GetRSAPrivateKey() ?? (RSA)key;
        var generator = sha1 ? new Sha1Generator(issuerKey) : X509SignatureGenerator.CreateForRSA(issuerKey, RSASignaturePadding.Pkcs1);
        var certificate = request.Create(issuer?.SubjectName ?? request.SubjectName, generator,
            notBefore ?? DateTimeOffset.UtcNow.AddDays(-1), notAfter ?? DateTimeOffset.UtcNow.AddYears(1),
            new byte[] { 1 }.Concat(RandomNumberGenerator.GetBytes(8)).ToArray());
        // Only an RSA key is attached as a private key, so the result can sign data or issue
        // further certificates in the tests.
        return key is RSA rsa ? certificate.CopyWithPrivateKey(rsa) : certificate;
    }

    /// <summary>
    /// Signs with SHA-1, which .NET's own generators no longer offer.
    /// </summary>
    private class Sha1Generator : X509SignatureGenerator
    {
        private readonly RSA key;

        public Sha1Generator(RSA key)
        {
            this.key = key;
        }

        public override byte[] GetSignatureAlgorithmIdentifier(HashAlgorithmName hashAlgorithm)
        {
            // Returns the same fixed algorithm identifier whatever hash is requested, to match
            // SignData.
            return Convert.FromHexString("300D06092A864886F70D0101050500");
        }

        public override byte[] SignData(byte[] data, HashAlgorithmName hashAlgorithm)
        {
            // The requested hash is ignored and SHA-1 with PKCS#1 padding is always used.
            return key.SignData(data, HashAlgorithmName.SHA1, RSASignaturePadding.Pkcs1);
        }

        protected override PublicKey BuildPublicKey()
        {
            return new PublicKey(key);
        }
    }

    /// <summary>
    /// CertUtils, iText and the OCSP and CRL code take BouncyCastle certificates, so tests convert
    /// with this.
    /// </summary>
    public static X509Certificate Bc(X509Certificate2 certificate)
    {
        return DotNetUtilities.FromX509Certificate(certificate);
    }
}
