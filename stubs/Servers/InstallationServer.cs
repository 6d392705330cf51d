// Stand-in for the installation server that signs certificate requests (LLAMA_INSTALACION_URL).
namespace VelvaNia.Core.Servers;

using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json.Nodes;

public class InstallationServer
{
    private readonly X509Certificate2 ca;

    /// <summary>
    /// Makes the CA that issues the certificates.
    /// </summary>
    public InstallationServer()
    {
        var request = new CertificateRequest("CN=Instalacion CA", RSA.Create(2048), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign, true));
        ca = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(5));
    }

    /// <summary>
    /// Answers {"action":"firmar_csr","csr":...} with the status and the JSON body.
    /// </summary>
    public (int, JsonObject) Sign(string authorization, string body)
    {
        if (authorization == null)
        {
            return (401, new JsonObject { ["error"] = "No autorizado" });
        }
        var json = JsonNode.Parse(body);
        if ((string)json["action"] != "firmar_csr")
        {
            return (400, new JsonObject { ["error"] = "Acción no válida" });
        }

        CertificateRequest csr;
        try
        {
            var text = (string)json["csr"];
            csr = text.Contains("-----BEGIN")
                ? CertificateRequest.LoadSigningRequestPem(text, HashAlgorithmName.SHA256, signerSignaturePadding: RSASignaturePadding.Pkcs1)
                : CertificateRequest.LoadSigningRequest(Convert.FromBase64String(text), HashAlgorithmName.SHA256, signerSignaturePadding: RSASignaturePadding.Pkcs1);
        }
        catch (Exception e)
        {
            return (400, new JsonObject { ["error"] = $"CSR no válido - {e.Message}" });
        }

        var serial = RandomNumberGenerator.GetBytes(9);
        serial[0] = 1;
        var certificate = csr.Create(ca, DateTimeOffset.UtcNow.AddMinutes(-5), DateTimeOffset.UtcNow.AddYears(1), serial);
        return (200, new JsonObject { ["certificado"] = Convert.ToBase64String(certificate.RawData) });
    }
}
