// Stand-in for iTextSharp 5's PDF signing, which NuGet does not serve: only the members that
// SignPDF calls, each handed on to iTextSharp.LGPLv2.Core (a port of iTextSharp 4.1.6), which
// signs in append mode, so that every signature before keeps verifying.
extern alias lgpl;
using iTextSharp.text.exceptions;
using System;
using System.IO;
using Lgpl = lgpl::iTextSharp.text.pdf;

namespace iTextSharp.text.pdf
{
    public class PdfReader
    {
        internal Lgpl.PdfReader Inner { get; }

        public PdfReader(byte[] pdfIn)
        {
            try
            {
                Inner = new Lgpl.PdfReader(pdfIn);
            }
            catch (lgpl::iTextSharp.text.exceptions.InvalidPdfException ex)
            {
                throw new InvalidPdfException(ex.Message, ex);
            }
        }

        public PdfReader(string filename) : this(File.ReadAllBytes(filename))
        {
        }

        public int NumberOfPages => Inner.NumberOfPages;

        public Rectangle GetPageSize(int index)
        {
            return new Rectangle(Inner.GetPageSize(index));
        }
    }

    public class PdfStamper
    {
        public PdfSignatureAppearance SignatureAppearance { get; private set; }

        public static PdfStamper CreateSignature(PdfReader reader, Stream os, char pdfVersion, string tempFile, bool append)
        {
            var stamper = Lgpl.PdfStamper.CreateSignature(reader.Inner, os, pdfVersion, tempFile, append);
            return new PdfStamper { SignatureAppearance = new PdfSignatureAppearance(stamper.SignatureAppearance) };
        }
    }

    public class PdfSignatureAppearance
    {
        public enum RenderingMode
        {
            GRAPHIC
        }

        internal PdfSignatureAppearance(Lgpl.PdfSignatureAppearance inner)
        {
            // As in iTextSharp 5, the field shows only its own layer, with no "Signature Not
            // Verified" text or question mark over the graphic.
            inner.Acro6Layers = true;
            Inner = inner;
        }

        internal Lgpl.PdfSignatureAppearance Inner { get; }

        public DateTime SignDate
        {
            get => Inner.SignDate;
            set => Inner.SignDate = value;
        }

        public Image SignatureGraphic { get; set; }
        public RenderingMode SignatureRenderingMode { get; set; }

        public void SetVisibleSignature(Rectangle pageRect, int page, string fieldName)
        {
            Inner.SetVisibleSignature(pageRect.Inner, page, fieldName);
        }
    }
}
