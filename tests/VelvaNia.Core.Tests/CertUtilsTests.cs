/*
 * xUnit tests of CertUtils and AdobeEnablingLtv, built on small certificate hierarchies from the
 * TestCertificates helpers. ZipOf packs a PFX into the base64 ZIP that CertUtils expects. Several
 * tests assign the static IndecopiService.store as the trusted list, so they share that state and
 * depend on xUnit running one class's tests sequentially. The CRL and caIssuers tests serve fixed
 * bytes from a loopback HttpListener on a port chosen by FreePort.
 */
namespace VelvaNia.Core.Tests;

using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Numerics;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Pkix;
using VelvaNia.Core.Services;
using VelvaNia.Core.Utils;
using Xunit;
using static TestCertificates;

public class CertUtilsTests
{
    /// <summary>
    /// Both using blocks must close before ToArray, because ZipArchive writes the archive's central
    /// directory only when disposed.
    /// </summary>
    private static string ZipOf(byte[] pfx)
    {
        var output = new MemoryStream();
        using (var zip = new ZipArchive(output, ZipArchiveMode.Create))
        using (var entry = zip.CreateEntry("cert.pfx").Open())
        {
            entry.Write(pfx);
        }
        return Convert.ToBase64String(output.ToArray());
    }

    [Fact]
    public void LoadsCertificateAndPfxChain()
    {
        var root = Make("Root", usage: CA);
        var leaf = Make("Leaf", root);
        Assert.Equal(leaf.Thumbprint, CertUtils.ContentToCertX509(Convert.ToBase64String(leaf.RawData)).Thumbprint);

        // The root is reloaded from its DER bytes, so it enters the PFX without a private key. The
        // leaf is therefore the entry that the returned alias must name as a key entry.
        var pfx = new X509Certificate2Collection(new[] { leaf, X509CertificateLoader.LoadCertificate(root.RawData) }).Export(X509ContentType.Pfx, "clave");
        var (alias, pk12) = CertUtils.ContentZipFileToPkcs12Store(ZipOf(pfx), "clave");
        var chain = CertUtils.GetChain(alias, pk12);

        Assert.True(pk12.IsKeyEntry(alias));
        Assert.Equal(new[] { "Leaf", "Root" }, Array.ConvertAll(chain, c => CertUtils.getValueOid(c.SubjectDN, X509Name.CN)));
    }

    [Fact]
    public void RefusesBadCertificateZipAndPassword()
    {
        // Covers three failure paths: text that is not base64, bytes that are not a ZIP, and a PFX
        // opened with the wrong password. Each message is matched only by its prefix.
        Assert.StartsWith("Certificado no válido", Assert.Throws<Exception>(() => CertUtils.ContentToCertX509("no-base64")).Message);
        Assert.StartsWith("ZIP no válido", Assert.Throws<Exception>(() => CertUtils.ContentZipFileToPkcs12Store(Convert.ToBase64String(new byte[] { 1, 2, 3 }), "clave")).Message);
        var pfx = Make("Leaf").Export(X509ContentType.Pfx, "clave");
        Assert.StartsWith("Certificado no válido", Assert.Throws<Exception>(() => CertUtils.ContentZipFileToPkcs12Store(ZipOf(pfx), "otra")).Message);
    }

    [Fact]
    public void BuildsPathsAgainstTheStore()
    {
        var root = Make("Root", usage: CA);
        var intermediate = Make("Intermediate", root, CA);
        var leaf = Make("Leaf", intermediate);
        var direct = Make("Direct", root);
        // With root and intermediate trusted, the assertions require BuildCertPath to include the
        // anchor ([Direct, Root]). BuildCertificateChainBC must stop before the root ([Leaf,
        // Intermediate]), and GetChain must return all three certificates.
        IndecopiService.store = new List<X509Certificate2> { root, intermediate };

        Assert.Equal(new[] { Bc(direct), Bc(root) }, CertUtils.BuildCertPath(Bc(direct)));
        Assert.Equal(new[] { Bc(leaf), Bc(intermediate) }, CertUtils.BuildCertificateChainBC(leaf));
        Assert.Equal(new[] { leaf.Thumbprint, intermediate.Thumbprint, root.Thumbprint },
            CertUtils.GetChain(leaf).ConvertAll(c => c.Thumbprint));
        Assert.Equal(intermediate.Thumbprint, CertUtils.GetIssuerCert(Bc(leaf), new[] { Bc(root), Bc(intermediate) }).Thumbprint);
        // GetIssuerCert gives null when no candidate signed the leaf; here the intermediate is
        // missing.
        Assert.Null(CertUtils.GetIssuerCert(Bc(leaf), new[] { Bc(root), Bc(direct) }));

        // With an empty trusted list, path building has no anchor and throws
        // PkixCertPathBuilderException.
        IndecopiService.store = new List<X509Certificate2>();
        Assert.Throws<PkixCertPathBuilderException>(() => CertUtils.BuildCertPath(Bc(direct)));
    }

    [Fact]
    public void ChecksAlgorithmPurposeAndValidity()
    {
        var root = Make("Root", usage: CA);
        // DigitalSignature plus NonRepudiation is the key usage that CheckPurpose accepts, and
        // CheckSigAlgName returns "SHA-256" for this certificate.
        var leaf = Bc(Make("Leaf", root, X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.NonRepudiation));

        Assert.Equal("Leaf", CertUtils.getValueOid(leaf.SubjectDN, X509Name.CN));
        Assert.Equal("SHA-256", CertUtils.CheckSigAlgName(leaf));
        CertUtils.CheckPurpose(leaf);
        CertUtils.CheckValidity(leaf, DateTime.UtcNow);
    }

    [Fact]
    public void RefusesWeakOrNonRsaKeys()
    {
        var root = Make("Root", usage: CA);
        // A SHA-1 signature, a 1024-bit RSA key and an ECDSA key are each rejected, checked by a
        // substring of the message.
        Assert.Contains("algoritmo SHA-1withRSA", Assert.Throws<Exception>(() => CertUtils.CheckSigAlgName(Bc(Make("Sha1", root, sha1: true)))).Message);
        Assert.Contains("menor a 2048 bits", Assert.Throws<Exception>(() => CertUtils.CheckSigAlgName(Bc(Make("Small", root, key: RSA.Create(1024))))).Message);
        Assert.Contains("clave pública ECDSA.", Assert.Throws<Exception>(() => CertUtils.CheckSigAlgName(Bc(Make("Ec", root, key: ECDsa.Create())))).Message);
    }

    [Fact]
    public void RefusesPurposesOtherThanSigning()
    {
        var root = Make("Root", usage: CA);
        // KeyEncipherment alone fails for lacking signing usages; signing plus KeyEncipherment
        // fails for having extra usages.
        var encipher = Bc(Make("Encipher", root, X509KeyUsageFlags.KeyEncipherment));
        var extra = Bc(Make("Extra", root, X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment));

        Assert.StartsWith("El certificado no tiene activos", Assert.Throws<Exception>(() => CertUtils.CheckPurpose(encipher)).Message);
        Assert.StartsWith("El certificado sólo debe tener", Assert.Throws<Exception>(() => CertUtils.CheckPurpose(extra)).Message);
    }

    [Fact]
    public void RefusesExpiredAndNotYetValid()
    {
        // The validity window runs from 10 days ago to 1 day ago. Now is after it (expired), and
        // 20 days ago is before it (not yet valid).
        var leaf = Bc(Make("Leaf", notBefore: DateTimeOffset.UtcNow.AddDays(-10), notAfter: DateTimeOffset.UtcNow.AddDays(-1)));

        Assert.StartsWith("El certificado ha caducado", Assert.Throws<Exception>(() => CertUtils.CheckValidity(leaf, DateTime.UtcNow)).Message);
        Assert.StartsWith("El certificado aun no es valido", Assert.Throws<Exception>(() => CertUtils.CheckValidity(leaf, DateTime.UtcNow.AddDays(-20))).Message);
    }

    [Fact]
    public void ChecksRevocationOnline()
    {
        // The CRL URL is embedded in both certificates before the listener exists. The CRL, signed
        // by the root with number 1 and next update in a day, revokes only "Revoked", effective an
        // hour ago.
        var port = FreePort();
        var url = $"http://127.0.0.1:{port}/root.crl";
        var root = Make("Root", usage: CA);
        var good = Make("Good", root, crlUrl: url);
        var revoked = Make("Revoked", root, crlUrl: url);
        var crl = new CertificateRevocationListBuilder();
        crl.AddEntry(revoked, DateTimeOffset.UtcNow.AddHours(-1));
        var crlBytes = crl.Build(root, BigInteger.One, DateTimeOffset.UtcNow.AddDays(1), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        IndecopiService.store = new List<X509Certificate2> { root };

        // Disposing the listener at the end of the test makes the pending GetContext in Serve's
        // loop throw, which ends that background task.
        using var listener = Serve(port, crlBytes);

        CertUtils.CheckRevocation(Bc(good), new List<X509Certificate2> { good }, DateTime.Now);
        Assert.Equal("CheckRevocation - El certificado está revocado.",
            Assert.Throws<Exception>(() => CertUtils.CheckRevocation(Bc(revoked), new List<X509Certificate2> { revoked }, DateTime.Now)).Message);
    }

    [Fact]
    public void DownloadsIssuerNamedInCertificate()
    {
        var port = FreePort();
        var root = Make("Root", usage: CA);
        var leaf = Make("Leaf", root, caIssuersUrl: $"http://127.0.0.1:{port}/root.cer");
        using var listener = Serve(port, root.RawData);

        // The issuer is downloaded from the leaf's caIssuers URL. The root is made without such a
        // URL, and the test expects null for it.
        Assert.Equal(Bc(root), AdobeEnablingLtv.getIssuerCertificate(Bc(leaf)));
        Assert.Null(AdobeEnablingLtv.getIssuerCertificate(Bc(root)));
    }

    /// <summary>
    /// Answers every request on http://127.0.0.1:port/ with content until the listener is disposed.
    /// </summary>
    private static HttpListener Serve(int port, byte[] content)
    {
        // Answers every path the same way with status 200, so the exact file name in the URL does
        // not matter.
        var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        Task.Run(() =>
        {
            while (listener.IsListening)
            {
                var context = listener.GetContext();
                context.Response.OutputStream.Write(content);
                context.Response.Close();
            }
        });
        return listener;
    }

    internal static int FreePort()
    {
        // Port 0 lets the system pick a free loopback port. The socket is stopped at once so that
        // HttpListener can bind the same port.
        var socket = new TcpListener(IPAddress.Loopback, 0);
        socket.Start();
        var port = ((IPEndPoint)socket.LocalEndpoint).Port;
        socket.Stop();
        return port;
    }
}
