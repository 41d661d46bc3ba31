// Stand-in for DevExpress.Pdf.PdfPrinterSettings (DevExpress is commercial and served by no registry here).
using System.Drawing.Printing;

namespace DevExpress.Pdf
{
    /// <summary>
    /// EnableLegacyPrinting is stored but never read by this stub's viewer.
    /// </summary>
    public class PdfPrinterSettings
    {
        public PdfPrinterSettings(PrinterSettings settings)
        {
            Settings = settings;
        }

        public PrinterSettings Settings { get; }

        public bool EnableLegacyPrinting { get; set; }
    }
}
