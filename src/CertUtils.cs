/*
 * Loads certificates from Base64 content or from zipped PKCS#12 stores, builds certification
 * chains against the trusted certificates in IndecopiService.store, and runs the checks a signing
 * certificate must pass before use. BouncyCastle and .NET certificate objects are converted into
 * each other through their DER bytes, because both BouncyCastle PKIX path building and the .NET
 * X509Chain are used. The Check methods other than CheckKeyUsage signal failure by throwing
 * Exception with a Spanish message, usually naming the subject CN, and they log progress through
 * LogService. SignCSR is separate: it posts a CSR as JSON to a URL read from the environment and
 * returns the reply, or an error, as a JObject.
 */
namespace VelvaNia.Core.Utils;

using System;
using System.IO;
using System.IO.Compression;
using System.Numerics;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using VelvaNia.Core;
using VelvaNia.Core.Services;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Ocsp;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Pkix;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Security.Certificates;
using Org.BouncyCastle.Utilities.Collections;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.X509.Store;
using iText.Signatures;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using X509Certificate = Org.BouncyCastle.X509.X509Certificate;

public static class CertUtils
{

    //key usage
    public static readonly int KU_DIGITALSIGNATURE = 0;
    /// <summary>
    /// This value and the neighbouring ones are bit positions in the X.509 KeyUsage BitString and
    /// index the bool array returned by GetKeyUsage in CheckKeyUsage; for example 5 selects
    /// keyCertSign and 8 selects decipherOnly.
    /// </summary>
    public static readonly int KU_NONREPUDIATION = 1;
    public static readonly int KU_KEYENCIPHERMENT = 2;
    public static readonly int KU_DATAENCIPHERMENT = 3;
    public static readonly int KU_KEYAGREEMENT = 4;
    public static readonly int KU_KEYCERTSIGN = 5;
    public static readonly int KU_CRLSIGN = 6;
    public static readonly int KU_ENCIPHERONLY = 7;
    public static readonly int KU_DECIPHERONLY = 8;

    public static  X509Certificate2 ContentToCertX509(String content)
    {
        X509Certificate2 certX509 = null;
        try
        {
            // Any Base64 or certificate parsing error is rethrown as a plain Exception that keeps
            // only the original message, not the original exception.
            certX509 = new X509Certificate2(Convert.FromBase64String(content));

        }
        catch (Exception e)
        {
            throw new Exception($"Certificado no válido - {e.Message}");
        }
        return certX509;
    }

    public static Tuple<string, Pkcs12Store> ContentZipFileToPkcs12Store(String contentPfx, String passwordPfx)
    {
        // Only the first ZIP entry is ever read: it either loads and breaks out of the loop, or
        // its failure throws at once, so later entries are never tried.
        var passwordPfxArr = passwordPfx.ToCharArray();
        ZipArchive zipArchive;
        try
        {
            var spfx = Convert.FromBase64String(contentPfx);
            zipArchive = new ZipArchive(new MemoryStream(spfx));
        }
        catch (Exception e)
        {
            throw new Exception($"ZIP no válido - {e.Message}");
        }

        Pkcs12Store pk12 = null;
        foreach (ZipArchiveEntry zipArchiveEntry in zipArchive.Entries)
        {
            var filePfx = zipArchiveEntry.Open();
            try
            {
                pk12 = new Pkcs12Store(filePfx, passwordPfxArr);
                break;
            }
            catch (Exception e)
            {
                throw new Exception($"Certificado no válido - {e.Message}");
            }
                                        
                
        }

        string alias = null;
        // Each alias is assigned before testing, so the first key entry wins; if no alias is a key
        // entry, the last alias visited is returned instead, and null only when the store has no
        // aliases.
        foreach (string al in pk12.Aliases)
        {
            alias = al;
            if (pk12.IsKeyEntry(alias))
            {
                break;
            }
        }

        if (alias == null)
        {
            throw new Exception("No se econtró algún certificado en el almacén");
        }

        return new Tuple<string, Pkcs12Store>(alias, pk12);
    }

    public static X509Certificate[] GetChain(String alias, Pkcs12Store pk12)
    {
        // Copies the BouncyCastle certificates out of the chain entries, keeping the store's
        // order.
        var chainEntry = pk12.GetCertificateChain(alias);
        var chain = new X509Certificate[chainEntry.Length];
        for (var i = 0; i < chainEntry.Length; i++)
        {
            chain[i] = chainEntry[i].Certificate;
        }

        return chain;
    }

    /// <summary>
    /// Builds the certification path of the signing certificate against the trusted store.
    /// </summary>
    public static ICollection<X509Certificate> BuildCertPath(X509Certificate signingCertificate)
    {
        if (signingCertificate == null)
        {
            throw new ArgumentNullException("signingCertificate");
        }

        var results = new List<X509Certificate>();
        var cert = signingCertificate;
        // Every certificate in the service store becomes a trust anchor, whether it is self-signed
        // or not.
        ISet trust = new HashSet();

        var collection = new List<X509Certificate>();
        // The only non-anchor certificate the builder can use is the signing certificate itself,
        // so a path is found only when its issuer is one of the anchors; for example a leaf issued
        // by an intermediate that sits in the store gives [leaf, intermediate].
        collection.Add(cert);

        if (IndecopiService.store != null) {

            foreach (var trustedCert in IndecopiService.store
                .Select(x =>
                {
                    var parser = new X509CertificateParser();
                    return parser.ReadCertificate(x.RawData);
                }))
            {
                trust.Add(new TrustAnchor(trustedCert, null));
            }

        }

        // An empty or missing store leaves no anchors, and the builder cannot run without one.
        if (trust.Count < 1)
        {
            throw new PkixCertPathBuilderException("Provided certificates do not contain self-signed root certificate");
        }

        var certSelector = new X509CertStoreSelector();
        certSelector.Certificate = cert;

        PkixBuilderParameters pkixBuilderParameters = new PkixBuilderParameters(trust, certSelector);
        pkixBuilderParameters.AddStore(Org.BouncyCastle.X509.Store.X509StoreFactory.Create("Certificate/Collection", new X509CollectionStoreParameters(collection)));

        // Revocation is turned off here; revocation status is checked separately by
        // CheckRevocation.
        pkixBuilderParameters.IsRevocationEnabled = false;
        
        var certPathBuilder = new PkixCertPathBuilder();
        var result = certPathBuilder.Build(pkixBuilderParameters);

        // The PKIX CertPath excludes the trust anchor, so the anchor is appended last to give the
        // full path from leaf to anchor.
        foreach (X509Certificate cp in result.CertPath.Certificates)
        {
            results.Add(cp);
        }

        results.Add(result.TrustAnchor.TrustedCert);

        return results;
    }

    public static List<X509Certificate> BuildCertificateChainBC(X509Certificate2 primary)
    {
        // Create the necessary BouncyCastle objects, and copy the .NET 
        // certificates into BC certificates.
        var parser = new X509CertificateParser();
        PkixCertPathBuilder builder = new PkixCertPathBuilder();
        var interimCerts = new List<X509Certificate>();
        var trustAnchors = new HashSet();

        

        foreach ( X509Certificate2 interim in IndecopiService.store  )
        {
            X509Certificate interimCert = parser.ReadCertificate(interim.RawData);
            // Certificates whose issuer equals their subject are treated as roots and become
            // anchors; every other store certificate is only available as an intermediate.
            if (interimCert.IssuerDN.Equivalent(interimCert.SubjectDN))
            { //root
                trustAnchors.Add(new TrustAnchor(interimCert, null));
            }
            else
            {
                interimCerts.Add(interimCert);
            }
        }

        var signingCert = new X509CertStoreSelector();
        signingCert.Certificate = parser.ReadCertificate(primary.RawData);
        // The signing certificate must sit in a store as well as in the selector, otherwise the
        // builder cannot find the target certificate.
        interimCerts.Add(signingCert.Certificate);

        PkixBuilderParameters buildParams = new PkixBuilderParameters(trustAnchors, signingCert);
        buildParams.IsRevocationEnabled = false;

        var intermediateStoreParameters = new X509CollectionStoreParameters(interimCerts);
        buildParams.AddStore(X509StoreFactory.Create("Certificate/Collection", intermediateStoreParameters));

        // Throws PkixCertPathBuilderException when no path to a self-signed root exists; the
        // returned path excludes the root anchor.
        PkixCertPathBuilderResult r = builder.Build(buildParams);

        // return the chain list.
        return r.CertPath.Certificates.Cast<X509Certificate>().ToList();
    }

    /// <summary>
    /// Get certificate of type X509Certificate2 chain
    /// </summary>
    /// <param name="cert"> (required)  Signed certificate to be signed</param>
    /// <returns>List<X509Certificate2></returns>
    public static List<X509Certificate2> GetChain(X509Certificate2 cert)
    {

        var issuer = AdobeEnablingLtv.getIssuerCertificate(new X509CertificateParser().ReadCertificate(cert.GetRawCertData()));


        X509Chain chain = new X509Chain();
        X509ChainPolicy chainPolicy = new X509ChainPolicy();
        // The store certificates act as the only trusted roots, and AllFlags ignores every
        // verification error, so the chain elements are returned even when Build fails.
        chainPolicy.CustomTrustStore.AddRange(IndecopiService.store.ToArray());
        chainPolicy.RevocationMode = X509RevocationMode.NoCheck;
        chainPolicy.VerificationFlags = X509VerificationFlags.AllFlags;
        chainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
        chainPolicy.DisableCertificateDownloads = false;
        chainPolicy.ExtraStore.Add(cert);

        chain.ChainPolicy = chainPolicy;

        chain.Build(cert);

        // ChainElements run from the given certificate toward the root; revocation is not checked
        // here.
        return chain.ChainElements.Select(x => x.Certificate).ToList();

    }



    /// <summary>
    /// Get the value of the subject dn
    /// </summary>
    /// <param name="name">Subject dn</param>
    /// <param name="oid">Oid of the subject dn</param>
    /// <returns></returns>
    public static string getValueOid(X509Name name, DerObjectIdentifier oid)
    {
        // Returns the first string value of that attribute, or null when the name lacks it.
        return name.GetValueList(oid).OfType<string>().FirstOrDefault();
    }


    /**
     * Returns hash algorithm to be used for signing depended on certificates sign algorithm.
     *
     * @param certificate to get algorithm from
     * @return string describing algorithm to be used.
     * @throws GeneralSecurityException if certificate uses non approved algorithm.
     */
    public static string CheckSigAlgName(X509Certificate certificate)
    {
        // SigAlgName describes how the issuer signed this certificate, and the matching hash name
        // is what gets returned.
        var cn = getValueOid(certificate.SubjectDN, X509Name.CN);
        LogService.WriteInfoLog($"Verificando algoritmo del certificado => {cn}");

        LogService.WriteInfoLog($"Algoritmo {certificate.SigAlgName} => {cn}");

        string hashAlg;
        // Only these two exact names pass; for example "SHA-1withRSA" or an ECDSA signature name
        // throws.
        if ("SHA-256withRSA".Equals(certificate.SigAlgName))
        {
            hashAlg = "SHA-256";
        }
        else if ("SHA-512withRSA".Equals(certificate.SigAlgName))
        {
            hashAlg = "SHA-512";
        }
        else
        {
            throw new Exception($"No está permitido firmar certificados con algoritmo {certificate.SigAlgName} =>{cn}");
        }

        var key = certificate.GetPublicKey();
        if (key is RsaKeyParameters)
        {
            var rsaKey = (RsaKeyParameters)key;
            // A 1024-bit modulus gives BitLength 1024 and is rejected, while 2048 and above pass.
            if (rsaKey.Modulus.BitLength < 2048)
            {
                throw new Exception($"No se admiten certificados RSA firmados con un módulo menor a 2048 bits =>{cn}");
            }
        }
        else
        {
            // Any non-RSA key is rejected; the label stays empty for key types other than EC and
            // DSA.
            var algorithm = "";
            if (key is ECPublicKeyParameters)
            {
                algorithm = "ECDSA.";
            }
            if (key is DsaPublicKeyParameters)
            {
                algorithm = "DSA.";
            }

            throw new Exception($"No está permitido firmar certificados con clave pública {algorithm} => {cn}");
        }

        LogService.WriteInfoLog($"Algoritmo de certificado valido => {cn}");

        return hashAlg;
    }

    /**
     * Check certificate purpose.
     *
     * @param certificate to check.
     * @throws GeneralSecurityException if purpose not set.
     */
    public static void CheckPurpose(X509Certificate certificate)
    {
        var cn = getValueOid(certificate.SubjectDN, X509Name.CN);
        LogService.WriteInfoLog($"Verificando propósitos certificado => {cn}");

        // A certificate without a KeyUsage extension makes every CheckKeyUsage call false, so it
        // fails this first test.
        var hasDigitalSignaturePurpose = CheckKeyUsage(certificate, KU_DIGITALSIGNATURE);
        var hasNonRepudiatePurpose = CheckKeyUsage(certificate, KU_NONREPUDIATION);

        if (!hasDigitalSignaturePurpose && !hasNonRepudiatePurpose)
        {
            throw new Exception($"El certificado no tiene activos los propósitos 'DIGITALSIGNATURE y/o NONREPUDIATION' => {cn}");
        }

        var hasKeyEncipherment = CheckKeyUsage(certificate, KU_KEYENCIPHERMENT);
        var hasDataEncipherment = CheckKeyUsage(certificate, KU_DATAENCIPHERMENT);
        var hasKeyAgreement = CheckKeyUsage(certificate, KU_KEYAGREEMENT);
        var hasKeyCertificateSign = CheckKeyUsage(certificate, KU_KEYCERTSIGN);
        var hasCRLSign = CheckKeyUsage(certificate, KU_CRLSIGN);
        var hasEncipherOnly = CheckKeyUsage(certificate, KU_ENCIPHERONLY);
        var hasDecipherOnly = CheckKeyUsage(certificate, KU_DECIPHERONLY);

        // Any other usage bit makes the certificate fail; for example digitalSignature together
        // with keyEncipherment passes the first test but throws here.
        if (hasKeyEncipherment || hasDataEncipherment || hasKeyAgreement ||
             hasKeyCertificateSign || hasCRLSign || hasEncipherOnly || hasDecipherOnly)
        {
            throw new Exception($"El certificado sólo debe tener activos los propósitos 'DIGITALSIGNATURE y/o NONREPUDIATION' => {cn}");
        }

        LogService.WriteInfoLog($"El certificado tiene los propósitos 'DIGITALSIGNATURE y/o NONREPUDIATION' => {cn}");
    }

    /**
     * Returns true if certificate is allowed to be used for provided purpose.
     *
     * @param certificate to check.
     * @param bit         Certificate purpose flag defined in this interface.
     * @return true if key usage is allowed.
     */
    public static bool CheckKeyUsage(X509Certificate certificate, int bit)
    {
        // GetKeyUsage gives null when the extension is absent, which counts as not allowed.
        var usage = certificate.GetKeyUsage();
        if (usage == null)
        {
            return false;
        }

        // The length test keeps a short bit array from being indexed past its end; missing bits
        // count as not set.
        return usage.Length > bit && usage[bit];
    }

    /**
     * Check certificate validity.
     *
     * @param certificate to check.
     * @throws GeneralSecurityException if certificate is not yet valid or expired.
     */
    public static void CheckValidity(X509Certificate certificate, DateTime dateTime)
    {
        var cn = getValueOid(certificate.SubjectDN, X509Name.CN);
        LogService.WriteInfoLog($"Verificando vigencia del certificado => {cn}");

        try
        {
            // Only the expired and not-yet-valid cases are translated into messages with the
            // relevant date; other exceptions pass through unchanged.
            certificate.CheckValidity(dateTime);
        }
        catch (CertificateExpiredException)
        {
            throw new Exception($"El certificado ha caducado el {certificate.NotAfter.ToLongDateString()} => {cn}");
        }
        catch (CertificateNotYetValidException)
        {
            throw new Exception($"El certificado aun no es valido, valido desde {certificate.NotBefore.ToLongDateString()} => {cn}");
        }

        LogService.WriteInfoLog($"Certificado vigente => {cn}");
    }

    /// <summary>
    /// Check CRL/OCSP certificate revocation
    /// </summary>
    /// <param name="signCert">(required)  Certificate X509Certificate (type BouncyCastle) to verify</param>
    /// <param name="iChain">(required)  List of certificates X509Certificate (types .net security cryptograpyh )  that represent the chain including signCert at the end</param>
    public static void CheckRevocation(X509Certificate signCert,IList<X509Certificate2> iChain,DateTime dateTime)
    {

        var cn = getValueOid(signCert.SubjectDN, X509Name.CN);
        LogService.WriteInfoLog($"CheckRevocation - Verificando estado de revocacion certificado: {cn}");
    
        X509Chain chain = new X509Chain();
        X509ChainPolicy chainPolicy = new X509ChainPolicy();
        byte[] encoded = signCert.GetEncoded();
        // The BouncyCastle certificate is re-created as a .NET certificate from its DER encoding
        // so that X509Chain can build from it.
        X509Certificate2 refCert = new X509Certificate2(encoded);

        chainPolicy.VerificationTime = dateTime;
        // Revocation is checked online for every element of the chain, and evaluated at the given
        // time rather than now.
        chainPolicy.RevocationFlag = X509RevocationFlag.EntireChain;
        chainPolicy.RevocationMode = X509RevocationMode.Online;
        chainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
        if (IndecopiService.store != null)
        {
            chainPolicy.CustomTrustStore.AddRange(IndecopiService.store.ToArray());
        }

        // The supplied certificates are only candidates for intermediates; trust still comes only
        // from the custom store.
        for ( int i=0;i< iChain.Count; ++i) { chainPolicy.ExtraStore.Add(iChain[i]); };

        chainPolicy.DisableCertificateDownloads = false;
        chain.ChainPolicy = chainPolicy;

        bool isValid = chain.Build(refCert);
        if (!isValid)
        {
            // Revocation is recognised only by this English text in the status information; any
            // other failure, such as an untrusted root or revocation data that cannot be reached,
            // gives the generic message.
            IList<string> statusFlags = chain.ChainStatus.Select(x => x.StatusInformation).ToList();
            string statusInformation = String.Join(",", statusFlags);
            if (statusInformation.Contains("certificate revoked"))
            {
                throw new Exception("CheckRevocation - El certificado está revocado.");
            }
            else
            {
                throw new Exception("CheckRevocation - No se pudo determinar el estado del certificado.");
            }

        }
        LogService.WriteInfoLog($"CheckRevocation - El certificado no esta revocado: {cn}");
    }

    /// <summary>
    /// Check CRL/OCSP certificate revocation
    /// </summary>
    /// <param name="pkcs7">(required)  PdfPKCS7 to read CRL and OCSP </param>
    /// <param name="signCert">(required)  Certificate X509Certificate (type BouncyCastle) to verify</param>
    /// <param name="issuerCert">(required)  Certificate X509Certificate2  (type .net security cryptograpyh ) is the certificate's issuer </param>
    /// <param name="date">(required)  Date to check the certificate</param>

    public static void CheckRevocation(PdfPKCS7 pkcs7, X509Certificate signCert, X509Certificate2 issuerCert, DateTime date)
    {
        var isCertValid = false;
        try
        {
            // Validity is checked against the current UTC time, not against date, and a failure
            // only clears the flag.
            CheckValidity(signCert, System.DateTime.UtcNow);
            isCertValid = true;
        }
        catch (Exception)
        {
            //ignored
        }

        IList<BasicOcspResp> ocspResps = new List<BasicOcspResp>();
        if (pkcs7.GetOcsp() != null)
        {
            // Only the OCSP response embedded in the PKCS#7 signature is passed in; the verifier
            // gets no further verifier of its own.
            ocspResps.Add(pkcs7.GetOcsp());
        }

        X509Certificate issuer = null;
        if (issuerCert != null)
        {
            issuer = DotNetUtilities.FromX509Certificate(issuerCert);
        }

        IList<VerificationOK> verifiedOcspResp = new List<VerificationOK>();

        try
        {
            // Verification runs when the certificate is valid now or when embedded data exists;
            // for example an expired certificate with no embedded OCSP or CRL skips both verifiers
            // and ends with the undetermined message.
            if (isCertValid || ocspResps.Count > 0)
            {
                var ocspVerifier = new OCSPVerifier(null, ocspResps);
                verifiedOcspResp = ocspVerifier.Verify(signCert, issuer, date);
            }

            // CRLs are consulted only when OCSP produced no verified result, and their results are
            // added to the same list.
            if (verifiedOcspResp.Count == 0)
            {
                IList<X509Crl> crls = new List<X509Crl>();
                if (pkcs7.GetCRLs() != null)
                {
                    foreach (var element in pkcs7.GetCRLs())
                    {
                        crls.Add(element);
                    }
                }

                if (isCertValid || crls.Count > 0)
                {
                    var crlVerifier = new CRLVerifier(null, crls);
                    var verifiedCrl = crlVerifier.Verify(signCert, issuer, date);
                    foreach (var element in verifiedCrl)
                    {
                        verifiedOcspResp.Add(element);
                    }
                }
            }
        }
        catch (Exception)
        {
            // Any exception from either verifier is reported as revocation, whatever its cause.
            throw new Exception("El certificado esta revocado.");
        }

        // An empty list means no OCSP or CRL source confirmed the certificate's status.
        if (verifiedOcspResp.Count == 0)
        {
            throw new Exception("No se pudo determinar el estado del certificado.");
        }
    }

    public static JObject SignCSR(string csr, string uuid, string auth)
    {
        try
        {
            // A missing environment variable gives a URL starting with "/" that is no HTTP URL
            // (a file path on Unix), and the failure comes back as an error object.
            WebRequest request = WebRequest.CreateHttp(Environment.GetEnvironmentVariable("LLAMA_INSTALACION_URL") + "/" + uuid);
            request.Method = "post";
            if (auth != null)
            {
                request.Headers.Add($"Authorization: {auth}");
            }
            request.ContentType = "application/json";

            try
            {
                // The body is serialized as {"action":"firmar_csr","csr":...}.
                var payload = new
                {
                    action = "firmar_csr",
                    csr
                };
                var body = JsonConvert.SerializeObject(payload);

                var data = Encoding.UTF8.GetBytes(body);

                // The content length is set from the UTF-8 byte count before the request stream is
                // opened.
                request.ContentLength = data.Length;

            
                using (var stream = request.GetRequestStream())
                {
           
                    stream.Write(data, 0, data.Length);

                    // The response is read inside the request-stream block, and its body must be
                    // JSON or parsing throws into the outer handler.
                    using (var response = request.GetResponse())
                    {
                    
                        using (var dataStream = response.GetResponseStream())
                        {
                            if (dataStream != null)
                            {
                                using (StreamReader reader = new StreamReader(dataStream))
                                {
                                    var result = reader.ReadToEnd();
                                    var objectResult = JObject.Parse(result);
                                    return objectResult;
                                }
                            }
                        }
                    }
                }
            }
            catch (WebException err)
            {
                // A non-success HTTP status with a body is returned as that body's JSON with the
                // numeric status added; if the body is not JSON, or already has a status property,
                // the resulting exception reaches the outer handler instead.
                if (err.Response != null)
                {
                    var stream = err.Response.GetResponseStream();
                    var reader = new StreamReader(stream);
                    var jsonErrorResult = JObject.Parse(reader.ReadToEnd());
                    jsonErrorResult.Add("status", (int)((HttpWebResponse)err.Response).StatusCode);
                    return jsonErrorResult;
                }
                else
                {
                    throw new Exception(err.Message);
                }
            }

            // Reached only when the response has no stream.
            throw new Exception("Error no controlado");
        }
        catch (Exception error)
        {
            // Every failure is turned into {"error": message}, so callers receive a JObject and
            // never an exception from this method.
            var err = new JObject();
            err.Add("error", error.Message);
            return err;
        }
       
    }

    /// <summary>
    /// Get the certification's issuer (type X509Certificate2)
    /// </summary>
    /// <param name="cert"> (required)  The certificate that we want to obtain its issuer</param>
    /// <param name="chain"> (required)  List of chain certificates</param>
    /// <returns>X509Certificate2</returns>
    public static X509Certificate2 GetIssuerCert(X509Certificate cert, X509Certificate[] chain)
    {
        X509Certificate2 issuerCert = null;

        // A candidate must both have a subject equal to the certificate's issuer and verify its
        // signature; a failing signature is skipped by the catch below.
        foreach (X509Certificate ca in chain)
        {
            try
            {
                if (ca.SubjectDN.Equals(cert.IssuerDN))
                {
                    cert.Verify(ca.GetPublicKey());
                    byte[] encoded = ca.GetEncoded();
                    // If several certificates match, the last one wins; null is returned when none
                    // matches.
                    issuerCert = new X509Certificate2(encoded);
                }
            }
            catch (Exception)
            {
                //ignore
            }
        }

        return issuerCert;
    }
}
