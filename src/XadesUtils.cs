/*
 * Signs XML documents with enveloped XAdES signatures, verifies the signatures in a signed
 * document, and upgrades a signed document to a richer XAdES format using a timestamp service and
 * OCSP. FirmarXML and firmar fill the same signature parameters and sign inside a scoped Signer.
 * XadesT reads the timestamp service settings from the environment and passes the document to the
 * upgrader service. SelberelLtvVerifier extends iText's PDF long-term validation by first checking
 * the signing certificate against the configured root store, then appending the base verifier's
 * results.
 */
namespace VelvaNia.Core.Utils;

using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;
using VelvaNia.Core.Interfaces.Xml;
public class SelberelLtvVerifier : iText.Signatures.LtvVerifier
{
    public SelberelLtvVerifier(iText.Kernel.Pdf.PdfDocument document) : base(document) { }

    public override System.Collections.Generic.IList<iText.Signatures.VerificationOK> Verify(Org.BouncyCastle.X509.X509Certificate signCert, Org.BouncyCastle.X509.X509Certificate issuerCert, System.DateTime signDate)
    {
        var store = this.rootStore;
        // With no root store set, the result is exactly the base verifier's.
        if (store == null)
        {
            return base.Verify(signCert, issuerCert, signDate);
        }
        try
        {
            var result = new System.Collections.Generic.List<iText.Signatures.VerificationOK>();
            foreach (var root in store)
            {
                try
                {
                    // A root matches only if its public key verifies the signature on signCert. A
                    // mismatch throws, and the loop moves on to the next root.
                    signCert.Verify(root.GetPublicKey());

                    // The first root whose key verifies the signature ends the search; the base chain
                    // and revocation checks below still run for that certificate.
                    result.Add(new iText.Signatures.VerificationOK(signCert, this.GetType(), "Certificate verified against root store."));
                    break;
                }
                catch (Org.BouncyCastle.Security.GeneralSecurityException)
                {
                    // Ignorar porque no sirve este certificado
                }
            }
            // When no root matched, result is still empty and ends up holding only the base results.
            var parentOk = base.Verify(signCert, issuerCert, signDate);
            result.AddRange(parentOk);
            return result;
        }
        catch (Org.BouncyCastle.Security.GeneralSecurityException)
        {
            // An exception escaping the root search or the base call discards any root-store entry
            // and returns the base results alone.
            return base.Verify(signCert, issuerCert, signDate);
        }
    }
}
public static class XmlUtils
{

    /// <summary>
    /// Returns the input bytes with an enveloped RSA-SHA256 signature, dated by the local clock and
    /// carrying a proof-of-origin commitment. firma_externa is passed through to the parameters
    /// unchanged.
    /// </summary>
    public static byte[] FirmarXML(byte[] xml, X509Certificate2 cert, AsymmetricAlgorithm provider, bool firma_externa = false)
    {
        var xadesService = new XadesService();

        var parameters = new SignatureParameters();

        parameters.SignatureMethod = SignatureMethod.RSAwithSHA256;
        parameters.SigningDate = System.DateTime.Now;

        parameters.FirmaExterna = firma_externa;

        var commitment = new SignatureCommitment(SignatureCommitmentType.ProofOfOrigin);
        parameters.SignatureCommitments.Add(commitment);

        parameters.SignaturePackaging = SignaturePackaging.ENVELOPED;

        SignatureDocument signedDoc;
        // The Signer is stored in the parameters and disposed when this block ends, so Sign must
        // finish inside it.
        using (var signer = parameters.Signer = new Signer(cert, provider, true))
        {
            signedDoc = xadesService.Sign(new MemoryStream(xml), parameters);
        }
        var outputStream = new MemoryStream();
        signedDoc.Save(outputStream);
        return outputStream.ToArray();

    }

    /// <summary>
    /// Returns true only when the document holds at least one signature and every signature
    /// validates. With two signatures where the second is invalid, it returns false on the second
    /// pass. An unsigned document returns false.
    /// </summary>
    public static bool Verify(byte[] xml)
    {
        var xadesService = new XadesService();
        var signedDocument = xadesService.Load(new MemoryStream(xml));
        var result = false;
        foreach (var sign in signedDocument)
        {
            var rslt = xadesService.Validate(sign);
            if (!rslt.IsValid)
            {
                return false;
            }
            // This is reached only after a valid signature, so it marks that at least one was
            // seen.
            result = true;
        }
        return result;
    }
    private static void firmar(X509Certificate2 cert, byte[] xml)
    {
        var xadesService = new XadesService();

        var parameters = new SignatureParameters();

        parameters.SignatureMethod = SignatureMethod.RSAwithSHA256;
        parameters.SigningDate = System.DateTime.Now;

        var commitment = new SignatureCommitment(SignatureCommitmentType.ProofOfOrigin);
        parameters.SignatureCommitments.Add(commitment);

        parameters.SignaturePackaging = SignaturePackaging.ENVELOPED;

        SignatureDocument signedDoc;
        using (var signer = parameters.Signer = new Signer(cert, null, false))
        {
            signedDoc = xadesService.Sign(new MemoryStream(xml), parameters);
        }
        // The upgrade runs after the Signer is disposed and works on the signed document alone.
        XadesT(signedDoc, SignatureFormat.XAdES_T);
        var outputStream = new MemoryStream();
        signedDoc.Save(outputStream);
    }
    public static void XadesT(SignatureDocument sigDocument, SignatureFormat formato)
    {
        var upgradeParameters = new UpgradeParameters();

        // These are read on every call. Any unset variable arrives as null.
        var timestampUrl = System.Environment.GetEnvironmentVariable("TSA_URL");
        var timestampUsername = System.Environment.GetEnvironmentVariable("TSA_USER");
        var timestampPassword = System.Environment.GetEnvironmentVariable("TSA_PASSWORD");
        upgradeParameters.TimeStampClient = new TimeStampClient(timestampUrl, timestampUsername, timestampPassword);
        upgradeParameters.OCSPServers.Add(new OcspServer("http://ocsp.signing-provider.example/"));
        // OCSP responder addresses are taken from the certificate in addition to the fixed server
        // added above.
        upgradeParameters.GetOcspUrlFromCertificate = true;
        var upgraderService = new XadesUpgraderService();
        upgraderService.Upgrade(sigDocument, formato, upgradeParameters);
    }
}
