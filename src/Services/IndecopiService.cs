namespace VelvaNia.Core.Services;

using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;

/// <summary>
/// Trusted certificates of INDECOPI's accredited list (roots and intermediates).
/// </summary>
public static class IndecopiService
{
    /// <summary>
    /// Filled by the library's caller; null until then.
    /// </summary>
    public static List<X509Certificate2> store;
}
