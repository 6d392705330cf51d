/*
 * Tests revocation checks and chain verification used for PDF signatures, with every certificate
 * issued under one self-signed root made by TestCertificates. Ocsp builds an OCSP response, signed
 * with the root's key, that reports a chosen status for one certificate. The tests wrap that
 * response, or a CRL the root issues, in a PdfPKCS7 and pass it to CertUtils.CheckRevocation
 * together with the leaf and the root. The last test gives SelberelLtvVerifier a root store
 * holding only that root and compares the messages it returns.
 */
namespace VelvaNia.Core.Tests;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using iText.Kernel.Pdf;
using iText.Signatures;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Ocsp;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using VelvaNia.Core.Utils;
using Xunit;
using static TestCertificates;
using X509Certificate = Org.BouncyCastle.X509.X509Certificate;

public class PdfSignatureTests
{
    /// <summary>
    /// xUnit creates a new class instance for each test, so each test gets its own root key; the CA
    /// usage makes Make mark it as a certificate authority.
    /// </summary>
    private readonly X509Certificate2 root = Make("Root", usage: CA);

    private BasicOcspResp Ocsp(X509Certificate2 certificate, CertificateStatus status)
    {
        // The responder is named by the root's public key, so the root acts as its own OCSP
        // responder.
        var generator = new BasicOcspRespGenerator(DotNetUtilities.GetRsaPublicKey(root.GetRSAPublicKey()));
        // The certificate is identified by a SHA-1 hash of the root's name and key together with
        // the leaf's serial number.
        generator.AddResponse(new CertificateID(CertificateID.HashSha1, Bc(root), Bc(certificate).SerialNumber), status);
        // The null means no certificates are carried in the response, and this update is the
        // current time.
        return generator.Generate("SHA256WITHRSA", DotNetUtilities.GetKeyPair(root.GetRSAPrivateKey()).Private, null, DateTime.UtcNow);
    }

    [Fact]
    public void ChecksRevocationFromEmbeddedOcsp()
    {
        var leaf = Make("Leaf", root);

        // There is no assertion: the test passes as long as CheckRevocation does not throw for a
        // good status.
        CertUtils.CheckRevocation(new PdfPKCS7(Ocsp(leaf, CertificateStatus.Good), null), Bc(leaf), root, DateTime.UtcNow);
    }

    [Fact]
    public void RefusesRevokedOrUndeterminedCertificates()
    {
        var leaf = Make("Leaf", root);
        var revoked = new PdfPKCS7(Ocsp(leaf, new RevokedStatus(DateTime.UtcNow.AddDays(-1), CrlReason.KeyCompromise)), null);
        var crl = new CertificateRevocationListBuilder();
        crl.AddEntry(leaf, DateTimeOffset.UtcNow.AddDays(-1));
        // The CRL is signed by the root, has CRL number 1 and a next update one day ahead; its DER
        // bytes are read into the BouncyCastle form that PdfPKCS7 takes.
        var listed = new PdfPKCS7(null, new List<X509Crl> { new X509CrlParser().ReadCrl(
            crl.Build(root, BigInteger.One, DateTimeOffset.UtcNow.AddDays(1), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)) });
        // A certificate that has already expired, with no OCSP response or CRL offered for it, is
        // expected to give the undetermined message.
        var expired = Make("Expired", root, notBefore: DateTimeOffset.UtcNow.AddDays(-10), notAfter: DateTimeOffset.UtcNow.AddDays(-1));

        Assert.Equal("El certificado esta revocado.", Assert.Throws<Exception>(() => CertUtils.CheckRevocation(revoked, Bc(leaf), root, DateTime.UtcNow)).Message);
        Assert.Equal("El certificado esta revocado.", Assert.Throws<Exception>(() => CertUtils.CheckRevocation(listed, Bc(leaf), root, DateTime.UtcNow)).Message);
        Assert.Equal("No se pudo determinar el estado del certificado.",
            Assert.Throws<Exception>(() => CertUtils.CheckRevocation(new PdfPKCS7(null, null), Bc(expired), root, DateTime.UtcNow)).Message);
    }

    [Fact]
    public void VerifiesSignerAgainstRootStore()
    {
        var intermediate = Make("Intermediate", root, CA);
        // An empty PdfDocument is enough here, since Verify is handed the certificate and its
        // issuer directly.
        var verifier = new SelberelLtvVerifier(new PdfDocument());
        verifier.SetRootStore(new List<X509Certificate> { Bc(root) });

        var direct = verifier.Verify(Bc(Make("Direct", root)), Bc(root), DateTime.UtcNow);
        var throughIntermediate = verifier.Verify(Bc(Make("Leaf", intermediate)), Bc(intermediate), DateTime.UtcNow);
        var expired = Make("Expired", root, notBefore: DateTimeOffset.UtcNow.AddDays(-10), notAfter: DateTimeOffset.UtcNow.AddDays(-1));

        // A certificate issued straight by the root yields two messages: the root store match and
        // then the plain verification.
        Assert.Equal(new[] { "SelberelLtvVerifier: Certificate verified against root store.", "LtvVerifier: Certificate verified." },
            direct.Select(ok => ok.ToString()));
        Assert.ThrowsAny<GeneralSecurityException>(() => verifier.Verify(Bc(expired), Bc(root), DateTime.UtcNow));
        // Through the intermediate only the plain message appears, because the intermediate itself
        // is not in the root store.
        Assert.Equal("LtvVerifier: Certificate verified.", Assert.Single(throughIntermediate).ToString());
    }
}
