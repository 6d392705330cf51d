// Stand-in for iText 7's PdfDocument, which the registry does not serve.
namespace iText.Kernel.Pdf;

/// <summary>
/// An opened PDF; the stand-in reads nothing from it.
/// </summary>
public class PdfDocument
{
}
