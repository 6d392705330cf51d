// Stand-in for iText 7's signature verifiers, which the registry does not serve.
// They do the checks the library relies on with BouncyCastle.
namespace iText.Signatures;

using System;
using System.Collections.Generic;
using Org.BouncyCastle.Ocsp;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using iText.Kernel.Pdf;

/// <summary>
/// One successful verification of a certificate.
/// </summary>
public class VerificationOK
{
    private readonly Type verifierClass;
    private readonly string message;

    public VerificationOK(X509Certificate certificate, Type verifierClass, string message)
    {
        this.verifierClass = verifierClass;
        this.message = message;
    }

    public override string ToString()
    {
        return $"{verifierClass.Name}: {message}";
    }
}

/// <summary>
/// Verifies a signer certificate of a PDF; no revocation data is read from the document.
/// </summary>
public class LtvVerifier
{
    protected IList<X509Certificate> rootStore;

    public LtvVerifier(PdfDocument document)
    {
    }

    public virtual void SetRootStore(IList<X509Certificate> rootStore)
    {
        this.rootStore = rootStore;
    }

    /// <summary>
    /// Checks that signCert is valid at signDate and signed by issuerCert (its own key when null).
    /// </summary>
    public virtual IList<VerificationOK> Verify(X509Certificate signCert, X509Certificate issuerCert, DateTime signDate)
    {
        signCert.CheckValidity(signDate);
        signCert.Verify((issuerCert ?? signCert).GetPublicKey());
        return new List<VerificationOK> { new VerificationOK(signCert, typeof(LtvVerifier), "Certificate verified.") };
    }
}

/// <summary>
/// What a PDF signature carries: its OCSP response and CRLs.
/// </summary>
public class PdfPKCS7
{
    private readonly BasicOcspResp ocsp;
    private readonly ICollection<X509Crl> crls;

    public PdfPKCS7(BasicOcspResp ocsp, ICollection<X509Crl> crls)
    {
        this.ocsp = ocsp;
        this.crls = crls;
    }

    public BasicOcspResp GetOcsp()
    {
        return ocsp;
    }

    public ICollection<X509Crl> GetCRLs()
    {
        return crls;
    }
}

/// <summary>
/// Checks a certificate against OCSP responses.
/// </summary>
public class OCSPVerifier
{
    private readonly IList<BasicOcspResp> ocsps;

    /// <param name="verifier">The chained verifier; not used by the stand-in</param>
    public OCSPVerifier(object verifier, IList<BasicOcspResp> ocsps)
    {
        this.ocsps = ocsps;
    }

    public IList<VerificationOK> Verify(X509Certificate signCert, X509Certificate issuerCert, DateTime date)
    {
        var result = new List<VerificationOK>();
        foreach (var ocsp in ocsps)
        {
            if (!ocsp.Verify(issuerCert.GetPublicKey()))
            {
                var signed = false;
                foreach (var responder in ocsp.GetCerts())
                {
                    responder.Verify(issuerCert.GetPublicKey());
                    signed |= ocsp.Verify(responder.GetPublicKey());
                }
                if (!signed)
                {
                    throw new GeneralSecurityException("La respuesta OCSP no está firmada por el emisor.");
                }
            }
            foreach (var single in ocsp.Responses)
            {
                if (!single.GetCertID().SerialNumber.Equals(signCert.SerialNumber)
                    || (single.NextUpdate != null && date > single.NextUpdate.Value))
                {
                    continue;
                }
                var status = single.GetCertStatus();
                if (status is RevokedStatus revoked && revoked.RevocationTime <= date)
                {
                    throw new GeneralSecurityException("El certificado está revocado según OCSP.");
                }
                if (status == CertificateStatus.Good || status is RevokedStatus)
                {
                    result.Add(new VerificationOK(signCert, GetType(), "Valid OCSPs found."));
                }
            }
        }
        return result;
    }
}

/// <summary>
/// Checks a certificate against CRLs.
/// </summary>
public class CRLVerifier
{
    private readonly IList<X509Crl> crls;

    /// <param name="verifier">The chained verifier; not used by the stand-in</param>
    public CRLVerifier(object verifier, IList<X509Crl> crls)
    {
        this.crls = crls;
    }

    public IList<VerificationOK> Verify(X509Certificate signCert, X509Certificate issuerCert, DateTime date)
    {
        var result = new List<VerificationOK>();
        foreach (var crl in crls)
        {
            if (!crl.IssuerDN.Equivalent(signCert.IssuerDN))
            {
                continue;
            }
            crl.Verify(issuerCert.GetPublicKey());
            var entry = crl.GetRevokedCertificate(signCert.SerialNumber);
            if (entry != null && entry.RevocationDate <= date)
            {
                throw new GeneralSecurityException("El certificado está revocado según la CRL.");
            }
            result.Add(new VerificationOK(signCert, GetType(), "Valid CRLs found."));
        }
        return result;
    }
}
