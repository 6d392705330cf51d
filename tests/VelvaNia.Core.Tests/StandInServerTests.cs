namespace VelvaNia.Core.Tests;

using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Xml;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Tsp;
using VelvaNia.Core.Interfaces.Xml;
using VelvaNia.Core.Servers;
using VelvaNia.Core.Utils;
using Xunit;
using static TestCertificates;

/// <summary>
/// Jobs that call the installation server and the time-stamping authority, served by their stand-ins.
/// </summary>
public class StandInServerTests
{
    /// <summary>
    /// A static initializer runs once for the class, so all tests share one server; the URL has no
    /// trailing slash and tests append the path.
    /// </summary>
    private static readonly string Url = StartServers();

    private static string StartServers()
    {
        var port = CertUtilsTests.FreePort();
        StandInServers.Start(port);
        return $"http://127.0.0.1:{port}";
    }

    [Fact]
    public void SignsCsr()
    {
        Environment.SetEnvironmentVariable("LLAMA_INSTALACION_URL", Url + "/instalacion");
        var key = RSA.Create(2048);
        var csr = new CertificateRequest("CN=Equipo, O=VelvaNia", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1).CreateSigningRequestPem();

        var result = CertUtils.SignCSR(csr, Guid.NewGuid().ToString(), "Bearer clave");
        // The certificate comes back as Base64 DER under the "certificado" key.
        var certificate = X509CertificateLoader.LoadCertificate(Convert.FromBase64String((string)result["certificado"]));

        Assert.Equal("CN=Equipo, O=VelvaNia", certificate.Subject);
        // Comparing the encoded public key shows the issued certificate carries the key from the
        // request, not a new one.
        Assert.Equal(key.ExportSubjectPublicKeyInfo(), certificate.PublicKey.ExportSubjectPublicKeyInfo());
    }

    [Fact]
    public void SignCsrReportsErrors()
    {
        Environment.SetEnvironmentVariable("LLAMA_INSTALACION_URL", Url + "/instalacion");
        var csr = new CertificateRequest("CN=Equipo", RSA.Create(2048), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1).CreateSigningRequestPem();
        // Without an authorization value the call returns the HTTP status instead of a
        // certificate.
        Assert.Equal(401, (int)CertUtils.SignCSR(csr, "uuid", null)["status"]);

        Environment.SetEnvironmentVariable("LLAMA_INSTALACION_URL", null);
        // With the URL variable cleared there is no server to call, and the result carries an
        // "error" entry.
        Assert.NotNull(CertUtils.SignCSR(csr, "uuid", "Bearer clave")["error"]);
    }

    [Fact]
    public void UpgradesToXadesT()
    {
        Environment.SetEnvironmentVariable("TSA_URL", Url + "/tsa");
        var certificate = Make("Firmante");
        var signed = XmlUtils.FirmarXML(Encoding.UTF8.GetBytes("<Invoice><ID>F001-1</ID></Invoice>"), certificate, certificate.GetRSAPrivateKey());

        var signature = new XadesService().Load(new MemoryStream(signed))[0];
        XmlUtils.XadesT(signature, SignatureFormat.XAdES_T);
        var output = new MemoryStream();
        signature.Save(output);

        Assert.True(XmlUtils.Verify(output.ToArray()));
        var document = signature.Document;
        // The time stamp token is the Base64 CMS data inside the EncapsulatedTimeStamp element.
        var token = new TimeStampToken(new CmsSignedData(Convert.FromBase64String(
            document.GetElementsByTagName("EncapsulatedTimeStamp", XadesService.XadesNamespace)[0].InnerText)));
        // The test rebuilds the SignatureValue element by hand with only its default namespace
        // declared, which is the text whose SHA-256 hash the token must cover.
        var canonical = $"<SignatureValue xmlns=\"{SignedXml.XmlDsigNamespaceUrl}\">"
            + $"{document.GetElementsByTagName("SignatureValue", SignedXml.XmlDsigNamespaceUrl)[0].InnerText}</SignatureValue>";
        Assert.Equal(SHA256.HashData(Encoding.UTF8.GetBytes(canonical)), token.TimeStampInfo.GetMessageImprintDigest());
    }
}
