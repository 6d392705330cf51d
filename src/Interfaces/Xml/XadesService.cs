/*
 * Sign builds an enveloped XAdES signature with two references: the whole document and the
 * SignedProperties inside the signature's own ds:Object. That object is not yet in the document
 * when the signature is computed, so XadesSignedXml also looks for ids inside the signature's
 * objects. The finished signature is then imported and appended to the root element. Load wraps
 * every ds:Signature of a parsed document, all sharing that one XmlDocument, and Validate
 * recomputes one of them and maps the outcome to a ValidationResult.
 */
namespace VelvaNia.Core.Interfaces.Xml;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Xml;

/// <summary>
/// Signs and validates enveloped XAdES-BES signatures (XAdES 1.3.2).
/// </summary>
public class XadesService
{
    public const string XadesNamespace = "http://uri.etsi.org/01903/v1.3.2#";

    public SignatureDocument Sign(Stream input, SignatureParameters parameters)
    {
        var document = new XmlDocument { PreserveWhitespace = true };
        document.Load(input);
        var certificate = parameters.Signer.Certificate;
        // The "N" format gives 32 hex digits without hyphens. The same id also builds the
        // SignedProperties Id ("{id}-SignedProperties") and the QualifyingProperties Target, so
        // all three must stay in step.
        var id = "Signature-" + Guid.NewGuid().ToString("N");

        var signedXml = new XadesSignedXml(document) { SigningKey = parameters.Signer.SigningKey };
        signedXml.Signature.Id = id;
        signedXml.SignedInfo.CanonicalizationMethod = SignedXml.XmlDsigExcC14NTransformUrl;
        signedXml.SignedInfo.SignatureMethod = parameters.SignatureMethod.Uri;

        // An empty URI references the whole document. The enveloped transform drops the signature
        // element from the digest, so appending it later keeps this digest valid.
        var content = new Reference("") { DigestMethod = parameters.SignatureMethod.DigestUri };
        content.AddTransform(new XmlDsigEnvelopedSignatureTransform());
        signedXml.AddReference(content);

        // Exclusive canonicalization keeps the digest once the object sits inside the document.
        var properties = new Reference($"#{id}-SignedProperties")
        {
            Type = "http://uri.etsi.org/01903#SignedProperties",
            DigestMethod = parameters.SignatureMethod.DigestUri
        };
        properties.AddTransform(new XmlDsigExcC14NTransform());
        signedXml.AddReference(properties);

        signedXml.KeyInfo.AddClause(new KeyInfoX509Data(certificate));
        // The cast to RSA means that, when the key is not external, a non-RSA key throws
        // InvalidCastException. Otherwise KeyInfo carries the public key value as well as the
        // certificate.
        if (!parameters.FirmaExterna)
        {
            signedXml.KeyInfo.AddClause(new RSAKeyValue((RSA)parameters.Signer.SigningKey));
        }

        // Adds one CommitmentTypeIndication per commitment. An empty list leaves
        // SignedDataObjectProperties empty.
        var commitments = string.Concat(parameters.SignatureCommitments.Select(c =>
            "<xades:CommitmentTypeIndication><xades:CommitmentTypeId>"
            + $"<xades:Identifier>{c.CommitmentType.Uri}</xades:Identifier></xades:CommitmentTypeId>"
            + "<xades:AllSignedDataObjects/></xades:CommitmentTypeIndication>"));
        var qualifying = new XmlDocument { PreserveWhitespace = true };
        // SigningTime is written as local time with its offset. CertDigest is always SHA-256 of
        // the DER certificate, whatever SignatureMethod says. The serial number is read as an
        // unsigned big-endian integer and written in decimal, so the bytes 01 00 become 256.
        qualifying.LoadXml(
            $"<xades:QualifyingProperties xmlns:xades=\"{XadesNamespace}\" xmlns:ds=\"{SignedXml.XmlDsigNamespaceUrl}\" Target=\"#{id}\">"
            + $"<xades:SignedProperties Id=\"{id}-SignedProperties\"><xades:SignedSignatureProperties>"
            + $"<xades:SigningTime>{XmlConvert.ToString(parameters.SigningDate, XmlDateTimeSerializationMode.Local)}</xades:SigningTime>"
            + "<xades:SigningCertificate><xades:Cert><xades:CertDigest>"
            + $"<ds:DigestMethod Algorithm=\"{SignedXml.XmlDsigSHA256Url}\"/>"
            + $"<ds:DigestValue>{Convert.ToBase64String(SHA256.HashData(certificate.RawData))}</ds:DigestValue>"
            + $"</xades:CertDigest><xades:IssuerSerial><ds:X509IssuerName>{SecurityElement.Escape(certificate.Issuer)}</ds:X509IssuerName>"
            + $"<ds:X509SerialNumber>{new BigInteger(certificate.SerialNumberBytes.Span, true, true)}</ds:X509SerialNumber>"
            + "</xades:IssuerSerial></xades:Cert></xades:SigningCertificate></xades:SignedSignatureProperties>"
            + $"<xades:SignedDataObjectProperties>{commitments}</xades:SignedDataObjectProperties>"
            + "</xades:SignedProperties></xades:QualifyingProperties>");
        // Wraps the QualifyingProperties as a ds:Object of the signature. The properties reference
        // is resolved against it by GetIdElement during ComputeSignature.
        signedXml.AddObject(new DataObject { Data = qualifying.ChildNodes });

        signedXml.ComputeSignature();
        // GetXml returns an element owned by another XmlDocument, so it must be imported before it
        // can be appended here.
        var signature = (XmlElement)document.ImportNode(signedXml.GetXml(), true);
        // The signature becomes the last child of the root element, where the enveloped transform
        // excludes it from the first reference.
        document.DocumentElement.AppendChild(signature);
        return new SignatureDocument(document, signature);
    }

    /// <summary>
    /// One SignatureDocument per ds:Signature of the document.
    /// </summary>
    public List<SignatureDocument> Load(Stream input)
    {
        var document = new XmlDocument { PreserveWhitespace = true };
        document.Load(input);
        // Finds ds:Signature elements at any depth, nested ones included, in document order. The
        // result is an empty list when there are none. Every entry shares one XmlDocument, so
        // saving any of them writes all signatures.
        return document.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl)
            .Cast<XmlElement>()
            .Select(signature => new SignatureDocument(document, signature))
            .ToList();
    }

    /// <summary>
    /// Checks SignedInfo's signature with the key of its KeyInfo and every reference's digest.
    /// </summary>
    public ValidationResult Validate(SignatureDocument signatureDocument)
    {
        try
        {
            var signedXml = new XadesSignedXml(signatureDocument.Document);
            // The document given to the constructor is the one the "" and "#id" references are
            // resolved against.
            signedXml.LoadXml(signatureDocument.Signature);
            // With no key argument, CheckSignature takes the key from the signature's KeyInfo. A
            // structural problem throws CryptographicException instead of returning false, and
            // that exception becomes an invalid result carrying its message; other exception types
            // propagate.
            return signedXml.CheckSignature()
                ? new ValidationResult(true, "Firma válida")
                : new ValidationResult(false, "La firma o el resumen de una referencia no coincide");
        }
        catch (CryptographicException e)
        {
            return new ValidationResult(false, e.Message);
        }
    }
}

/// <summary>
/// A document and one of its signatures.
/// </summary>
public class SignatureDocument
{
    public SignatureDocument(XmlDocument document, XmlElement signature)
    {
        Document = document;
        Signature = signature;
    }

    public XmlDocument Document { get; }

    public XmlElement Signature { get; }

    /// <summary>
    /// Writes the whole document, whitespace preserved.
    /// </summary>
    public void Save(Stream output)
    {
        // Whitespace survives only because Sign and Load set PreserveWhitespace on the document;
        // reformatting it would break the digests.
        Document.Save(output);
    }
}

public class ValidationResult
{
    public ValidationResult(bool isValid, string message)
    {
        IsValid = isValid;
        Message = message;
    }

    public bool IsValid { get; }

    public string Message { get; }
}

/// <summary>
/// Resolves #id references in the signature's own ds:Object too, before it joins the document.
/// </summary>
internal class XadesSignedXml : SignedXml
{
    public XadesSignedXml(XmlDocument document) : base(document)
    {
    }

    /// <summary>
    /// Searches the document first. If nothing is found there, it returns the first element with a
    /// matching Id attribute inside any of the signature's own ds:Object elements, or null if there
    /// is none.
    /// </summary>
    public override XmlElement GetIdElement(XmlDocument document, string idValue)
    {
        return base.GetIdElement(document, idValue)
            ?? Signature.ObjectList.Cast<DataObject>()
                .Select(o => (XmlElement)o.GetXml().SelectSingleNode($".//*[@Id='{idValue}']"))
                .FirstOrDefault(e => e != null);
    }
}
