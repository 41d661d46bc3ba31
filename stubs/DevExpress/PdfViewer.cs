// Stand-in for DevExpress.XtraPdfViewer.PdfViewer (DevExpress is commercial and served by no registry here):
// parses the PDF with PdfPig and prints each page's words at their places through System.Drawing.Printing.
using System;
using System.Drawing;
using System.Drawing.Printing;
using System.IO;
using DevExpress.Pdf;
using UglyToad.PdfPig;

namespace DevExpress.XtraPdfViewer
{
    public class PdfViewer : IDisposable
    {
        private PdfDocument document;

        public bool ShowPrintStatusDialog { get; set; } = true;

        public void LoadDocument(Stream stream)
        {
            document = PdfDocument.Open(stream);
        }

        /// <summary>
        /// This stub prints only each page's words in a generic sans-serif font. DevExpress renders
        /// whole pages, including images and graphics.
        /// </summary>
        public void Print(PdfPrinterSettings settings)
        {
            using (var printDocument = new PrintDocument { PrinterSettings = settings.Settings })
            {
                if (!ShowPrintStatusDialog)
                {
                    printDocument.PrintController = new StandardPrintController();
                }

                var pageNumber = 1;
                printDocument.PrintPage += (sender, e) =>
                {
                    var page = document.GetPage(pageNumber);

                    // Page bounds are in hundredths of an inch, PDF coordinates in points from the bottom left
                    e.Graphics.PageUnit = GraphicsUnit.Point;
                    var scale = (float)Math.Min(e.PageBounds.Width * 0.72 / page.Width, e.PageBounds.Height * 0.72 / page.Height);
                    e.Graphics.ScaleTransform(scale, scale);
                    foreach (var word in page.GetWords())
                    {
                        var letter = word.Letters[0];
                        using (var font = new Font(FontFamily.GenericSansSerif, (float)letter.PointSize, GraphicsUnit.Point))
                        {
                            // Draw on the word's baseline, made smaller where this font is wider
                            var width = e.Graphics.MeasureString(word.Text, font, PointF.Empty, StringFormat.GenericTypographic).Width;
                            var ascent = font.Size * font.FontFamily.GetCellAscent(font.Style) / font.FontFamily.GetEmHeight(font.Style);
                            var state = e.Graphics.Save();
                            e.Graphics.TranslateTransform((float)letter.StartBaseLine.X, (float)(page.Height - letter.StartBaseLine.Y));
                            var shrink = Math.Min(1, (float)word.BoundingBox.Width / width);
                            e.Graphics.ScaleTransform(shrink, shrink);
                            e.Graphics.DrawString(word.Text, font, Brushes.Black, 0, -ascent, StringFormat.GenericTypographic);
                            e.Graphics.Restore(state);
                        }
                    }

                    e.HasMorePages = ++pageNumber <= document.NumberOfPages;
                };
                printDocument.Print();
            }
        }

        public void Dispose()
        {
            document?.Dispose();
        }
    }
}
