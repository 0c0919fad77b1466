// Stand-in for iTextSharp 5's PDF signing, which NuGet does not serve: only the members that
// SignPDF calls. PDFsharp opens the PDF and writes it signed, with a visible signature field whose
// appearance is the given image; the CMS container is built in MakeSignature.
// PDFsharp saves whole files, not incremental updates: signing an already signed file again
// rewrites it, and the earlier signatures no longer verify over their byte ranges.
using iTextSharp.text.exceptions;
using PdfSharp.Pdf.IO;
using System;
using System.IO;

namespace iTextSharp.text.pdf
{
    public class PdfReader
    {
        /// <summary>
        /// Opened once for changes: the stamper signs this document.
        /// </summary>
        internal PdfSharp.Pdf.PdfDocument Document { get; }

        public PdfReader(byte[] pdfIn)
        {
            try
            {
                Document = PdfSharp.Pdf.IO.PdfReader.Open(new MemoryStream(pdfIn), PdfDocumentOpenMode.Modify);
            }
            catch (Exception ex)
            {
                throw new InvalidPdfException("Not a PDF: " + ex.Message, ex);
            }
        }

        public PdfReader(string filename) : this(File.ReadAllBytes(filename))
        {
        }

        public int NumberOfPages => Document.PageCount;

        public Rectangle GetPageSize(int index)
        {
            var page = Document.Pages[index - 1];
            return new Rectangle(0, 0, (float)page.Width.Point, (float)page.Height.Point);
        }
    }

    public class PdfStamper
    {
        public PdfSignatureAppearance SignatureAppearance { get; private set; }

        public static PdfStamper CreateSignature(PdfReader reader, Stream os, char pdfVersion, string tempFile, bool append)
        {
            return new PdfStamper { SignatureAppearance = new PdfSignatureAppearance(reader, os) };
        }
    }

    public class PdfSignatureAppearance
    {
        public enum RenderingMode
        {
            GRAPHIC
        }

        internal PdfSignatureAppearance(PdfReader reader, Stream output)
        {
            Reader = reader;
            Output = output;
        }

        internal PdfReader Reader { get; }
        internal Stream Output { get; }
        internal Rectangle Rect { get; private set; }
        internal int Page { get; private set; }
        internal string FieldName { get; private set; }

        public DateTime SignDate { get; set; } = DateTime.Now;
        public Image SignatureGraphic { get; set; }
        public RenderingMode SignatureRenderingMode { get; set; }

        public void SetVisibleSignature(Rectangle pageRect, int page, string fieldName)
        {
            Rect = pageRect;
            Page = page;
            FieldName = fieldName;
        }
    }
}
