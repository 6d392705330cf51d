/*
 * Checks that XmlUtils.FirmarXML and XmlUtils.Verify work together on a small namespaced invoice.
 * A signed copy verifies. A copy whose ID was edited after signing does not verify, and neither
 * does one that was never signed. Signing with the fourth argument set to true drops the
 * RSAKeyValue element but still verifies.
 */
namespace VelvaNia.Core.Tests;

using System.Security.Cryptography.X509Certificates;
using System.Text;
using VelvaNia.Core.Utils;
using Xunit;
using static TestCertificates;

public class XmlUtilsTests
{
    private static readonly byte[] Invoice = Encoding.UTF8.GetBytes(
        "<Invoice xmlns=\"urn:invoice\" xmlns:cbc=\"urn:cbc\">\n  <cbc:ID>F001-1</cbc:ID>\n</Invoice>");

    [Fact]
    public void SignsAndVerifies()
    {
        var certificate = Make("Firmante");

        Assert.True(XmlUtils.Verify(XmlUtils.FirmarXML(Invoice, certificate, certificate.GetRSAPrivateKey())));
    }

    [Fact]
    public void RefusesChangedOrUnsignedDocuments()
    {
        var certificate = Make("Firmante");
        var signed = Encoding.UTF8.GetString(XmlUtils.FirmarXML(Invoice, certificate, certificate.GetRSAPrivateKey()));

        // Changing only the ID text after signing breaks the digest over the signed content, so
        // Verify must return false.
        Assert.False(XmlUtils.Verify(Encoding.UTF8.GetBytes(signed.Replace("F001-1", "F001-2"))));
        // The unsigned invoice has no signature element, so Verify must return false rather than
        // throw.
        Assert.False(XmlUtils.Verify(Invoice));
    }

    [Fact]
    public void ExternalKeyLeavesOutKeyValue()
    {
        var certificate = Make("Firmante");
        var signed = XmlUtils.FirmarXML(Invoice, certificate, certificate.GetRSAPrivateKey(), true);

        Assert.DoesNotContain("RSAKeyValue", Encoding.UTF8.GetString(signed));
        // Verify still succeeds without the key value, which shows the key can be taken from the
        // embedded certificate.
        Assert.True(XmlUtils.Verify(signed));
    }
}
