namespace VelvaNia.Core.Utils;

using System.Net.Http;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.X509.Extension;
using X509Certificate = Org.BouncyCastle.X509.X509Certificate;

public static class AdobeEnablingLtv
{
    /// <summary>
    /// Downloads the issuer certificate from the caIssuers URL of the Authority Information Access.
    /// </summary>
    /// <param name="cert">Certificate whose issuer is wanted</param>
    /// <returns>The issuer certificate, or null when the certificate names no caIssuers URL</returns>
    public static X509Certificate getIssuerCertificate(X509Certificate cert)
    {
        var value = cert.GetExtensionValue(X509Extensions.AuthorityInfoAccess);
        if (value == null)
        {
            return null;
        }

        var aia = AuthorityInformationAccess.GetInstance(X509ExtensionUtilities.FromExtensionValue(value));
        foreach (var description in aia.GetAccessDescriptions())
        {
            if (description.AccessMethod.Equals(AccessDescription.IdADCAIssuers)
                && description.AccessLocation.TagNo == GeneralName.UniformResourceIdentifier)
            {
                var url = DerIA5String.GetInstance(description.AccessLocation.Name).GetString();
                using (var client = new HttpClient())
                {
                    return new X509CertificateParser().ReadCertificate(client.GetByteArrayAsync(url).Result);
                }
            }
        }

        return null;
    }
}
