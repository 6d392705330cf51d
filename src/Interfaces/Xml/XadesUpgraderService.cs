/*
 * Upgrade turns a signature into XAdES-T in place. It isolates ds:SignatureValue, canonicalizes it
 * with exclusive C14N and hashes it with SHA-256, then asks TimeStampClient for an RFC 3161 token
 * over that digest. The token goes into a new UnsignedProperties element under the signature's
 * QualifyingProperties. The caller saves the SignatureDocument afterwards. TimeStampClient posts
 * the request over HTTP with optional Basic authentication and returns the DER token.
 */
namespace VelvaNia.Core.Interfaces.Xml;

using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Xml;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Tsp;

/// <summary>
/// Upgrades a XAdES-BES signature to a later format.
/// </summary>
public class XadesUpgraderService
{
    /// <summary>
    /// XAdES-T: adds a SignatureTimeStamp over the canonicalized ds:SignatureValue.
    /// </summary>
    public void Upgrade(SignatureDocument signatureDocument, SignatureFormat format, UpgradeParameters parameters)
    {
        var namespaces = new XmlNamespaceManager(signatureDocument.Document.NameTable);
        namespaces.AddNamespace("ds", SignedXml.XmlDsigNamespaceUrl);
        namespaces.AddNamespace("xades", XadesService.XadesNamespace);

        var signatureValue = new XmlDocument { PreserveWhitespace = true };
        // Copying ds:SignatureValue into a document of its own makes the canonical bytes cover
        // exactly that element. The XPath matches only a direct child of the signature.
        signatureValue.AppendChild(signatureValue.ImportNode(signatureDocument.Signature.SelectSingleNode("ds:SignatureValue", namespaces), true));
        var canonicalization = new XmlDsigExcC14NTransform();
        canonicalization.LoadInput(signatureValue);
        var token = parameters.TimeStampClient.GetTimeStamp(SHA256.HashData((Stream)canonicalization.GetOutput(typeof(Stream))));

        var unsigned = new XmlDocument { PreserveWhitespace = true };
        // The timestamp Id is derived from the signature's Id, so "Signature-ab12" gives
        // "Signature-ab12-SignatureTimeStamp". A signature without an Id gives
        // "-SignatureTimeStamp".
        unsigned.LoadXml(
            $"<xades:UnsignedProperties xmlns:xades=\"{XadesService.XadesNamespace}\"><xades:UnsignedSignatureProperties>"
            + $"<xades:SignatureTimeStamp Id=\"{signatureDocument.Signature.GetAttribute("Id")}-SignatureTimeStamp\">"
            + $"<ds:CanonicalizationMethod xmlns:ds=\"{SignedXml.XmlDsigNamespaceUrl}\" Algorithm=\"{SignedXml.XmlDsigExcC14NTransformUrl}\"/>"
            + $"<xades:EncapsulatedTimeStamp>{Convert.ToBase64String(token)}</xades:EncapsulatedTimeStamp>"
            + "</xades:SignatureTimeStamp></xades:UnsignedSignatureProperties></xades:UnsignedProperties>");
        // These properties are outside SignedInfo, so adding them changes neither a digest nor the
        // SignatureValue. Each call appends a further UnsignedProperties element.
        signatureDocument.Signature.SelectSingleNode("ds:Object/xades:QualifyingProperties", namespaces)
            .AppendChild(signatureDocument.Document.ImportNode(unsigned.DocumentElement, true));
    }
}

public class UpgradeParameters
{
    public TimeStampClient TimeStampClient { get; set; }

    public List<OcspServer> OCSPServers { get; } = new List<OcspServer>();

    public bool GetOcspUrlFromCertificate { get; set; }
}

public class OcspServer
{
    public OcspServer(string url)
    {
        Url = url;
    }

    public string Url { get; }
}

/// <summary>
/// RFC 3161 client of a time-stamping authority.
/// </summary>
public class TimeStampClient
{
    private readonly string url;
    private readonly string user;
    private readonly string password;

    public TimeStampClient(string url, string user, string password)
    {
        this.url = url;
        this.user = user;
        this.password = password;
    }

    /// <summary>
    /// Asks the TSA for a token over a SHA-256 digest and checks that it answers the request.
    /// </summary>
    public byte[] GetTimeStamp(byte[] digest)
    {
        var generator = new TimeStampRequestGenerator();
        generator.SetCertReq(true);
        // SetCertReq asks the TSA to include its certificate in the token. The 64-bit random nonce
        // lets Validate match the answer to this request.
        var request = generator.Generate(TspAlgorithms.Sha256, digest, new BigInteger(64, new SecureRandom()));

        using (var client = new HttpClient())
        {
            if (user != null)
            {
                // The credentials are "user:password" encoded as UTF-8 and then base64. No header
                // is sent when user is null.
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes($"{user}:{password}")));
            }
            var content = new ByteArrayContent(request.GetEncoded());
            content.Headers.ContentType = new MediaTypeHeaderValue("application/timestamp-query");
            // Result blocks until the response arrives, and EnsureSuccessStatusCode turns any
            // non-2xx status into an HttpRequestException.
            var answer = client.PostAsync(url, content).Result;
            answer.EnsureSuccessStatusCode();

            var response = new TimeStampResponse(answer.Content.ReadAsByteArrayAsync().Result);
            // Validate throws when a returned token does not match this request's imprint or
            // nonce. A refused answer carries no token, which the null check below reports with
            // the TSA's status text.
            response.Validate(request);
            if (response.TimeStampToken == null)
            {
                throw new Exception($"La TSA no devolvió un sello de tiempo: {response.GetStatusString()}");
            }
            return response.TimeStampToken.GetEncoded();
        }
    }
}
