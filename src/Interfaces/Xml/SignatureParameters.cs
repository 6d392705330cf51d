namespace VelvaNia.Core.Interfaces.Xml;

using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;

/// <summary>
/// Signature algorithm and the digest algorithm that goes with it.
/// </summary>
public class SignatureMethod
{
    public static readonly SignatureMethod RSAwithSHA256 = new SignatureMethod(SignedXml.XmlDsigRSASHA256Url, SignedXml.XmlDsigSHA256Url);

    private SignatureMethod(string uri, string digestUri)
    {
        Uri = uri;
        DigestUri = digestUri;
    }

    public string Uri { get; }

    public string DigestUri { get; }
}

/// <summary>
/// Commitment type of XAdES (ETSI TS 101 903).
/// </summary>
public class SignatureCommitmentType
{
    public static readonly SignatureCommitmentType ProofOfOrigin = new SignatureCommitmentType("http://uri.etsi.org/01903/v1.2.2#ProofOfOrigin");

    private SignatureCommitmentType(string uri)
    {
        Uri = uri;
    }

    public string Uri { get; }
}

public class SignatureCommitment
{
    public SignatureCommitment(SignatureCommitmentType commitmentType)
    {
        CommitmentType = commitmentType;
    }

    public SignatureCommitmentType CommitmentType { get; }
}

public enum SignaturePackaging
{
    ENVELOPED
}

public enum SignatureFormat
{
    XAdES_T
}

public class SignatureParameters
{
    public SignatureMethod SignatureMethod { get; set; }

    public DateTime SigningDate { get; set; }

    /// <summary>
    /// The key is held outside (a token or remote signer) and may not export its parameters.
    /// </summary>
    public bool FirmaExterna { get; set; }

    public List<SignatureCommitment> SignatureCommitments { get; } = new List<SignatureCommitment>();

    public SignaturePackaging SignaturePackaging { get; set; }

    public Signer Signer { get; set; }
}

/// <summary>
/// The signer's certificate and key; the certificate's own private key when no key is given.
/// </summary>
public class Signer : IDisposable
{
    private readonly bool disposeCryptoProvider;

    public Signer(X509Certificate2 certificate, AsymmetricAlgorithm signingKey, bool disposeCryptoProvider)
    {
        Certificate = certificate;
        SigningKey = signingKey ?? certificate.GetRSAPrivateKey();
        this.disposeCryptoProvider = disposeCryptoProvider;
    }

    public X509Certificate2 Certificate { get; }

    public AsymmetricAlgorithm SigningKey { get; }

    public void Dispose()
    {
        if (disposeCryptoProvider)
        {
            SigningKey.Dispose();
        }
    }
}
