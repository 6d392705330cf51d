/*
 * Loads a PFX from a base64-encoded ZIP (args[0], password args[1]) and treats the first
 * certificate of its chain as the signer. It prints three certificate checks, signs the XML file
 * args[2] with the PFX's key, and writes the result beside the input before verifying it. When
 * TSA_URL is set, it reloads the signed bytes and adds a XAdES-T timestamp before saving.
 */
namespace VelvaNia.Core.Example;

using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;
using VelvaNia.Core.Interfaces.Xml;
using VelvaNia.Core.Utils;

/// <summary>
/// Checks the certificate of a PFX inside a ZIP, signs an XML document with it and verifies the result.
/// Usage: cert.zip PASSWORD doc.xml
/// </summary>
public static class Program
{
    public static void Main(string[] args)
    {
        var (alias, pk12) = CertUtils.ContentZipFileToPkcs12Store(Convert.ToBase64String(File.ReadAllBytes(args[0])), args[1]);
        var signer = CertUtils.GetChain(alias, pk12)[0];
        Console.WriteLine($"Firmante: {CertUtils.getValueOid(signer.SubjectDN, X509Name.CN)}");
        // Check prints a failure instead of throwing, so signing goes ahead even when the
        // algorithm, purpose or validity check fails.
        Check("Algoritmo", () => CertUtils.CheckSigAlgName(signer));
        Check("Propósitos", () => CertUtils.CheckPurpose(signer));
        Check("Vigencia", () => CertUtils.CheckValidity(signer, DateTime.UtcNow));

        // The cast assumes an RSA private key with CRT parameters; any other key type throws
        // InvalidCastException here.
        var key = RSA.Create(DotNetUtilities.ToRSAParameters((RsaPrivateCrtKeyParameters)pk12.GetKey(alias).Key));
        var signed = XmlUtils.FirmarXML(File.ReadAllBytes(args[2]), X509CertificateLoader.LoadCertificate(signer.GetEncoded()), key);
        // Only whether TSA_URL is set is tested here; its value is not read in this method.
        if (Environment.GetEnvironmentVariable("TSA_URL") != null)
        {
            // Parses the signed bytes again and takes the first ds:Signature in document order;
            // indexing throws if none is found.
            var signature = new XadesService().Load(new MemoryStream(signed))[0];
            XmlUtils.XadesT(signature, SignatureFormat.XAdES_T);
            var output = new MemoryStream();
            signature.Save(output);
            signed = output.ToArray();
        }

        // ChangeExtension replaces only the last extension, so "doc.xml" becomes "doc.signed.xml".
        var path = Path.ChangeExtension(args[2], ".signed.xml");
        File.WriteAllBytes(path, signed);
        Console.WriteLine($"{path}: firma {(XmlUtils.Verify(signed) ? "válida" : "no válida")}");
    }

    private static void Check(string name, Action check)
    {
        try
        {
            check();
            Console.WriteLine($"{name}: correcto");
        }
        catch (Exception e)
        {
            Console.WriteLine($"{name}: {e.Message}");
        }
    }
}
