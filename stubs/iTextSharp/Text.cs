// Part of the stand-in for iTextSharp 5 (see Stamping.cs): the members SignPDF calls, in
// iTextSharp's namespaces.
using System;
using System.Net;

namespace iTextSharp.text
{
    /// <summary>
    /// A rectangle in PDF space; the corners may be given in any order.
    /// </summary>
    public class Rectangle
    {
        public Rectangle(float x1, float y1, float x2, float y2)
        {
            Left = Math.Min(x1, x2);
            Bottom = Math.Min(y1, y2);
            Width = Math.Abs(x2 - x1);
            Height = Math.Abs(y2 - y1);
        }

        public float Left { get; }
        public float Bottom { get; }
        public float Width { get; }
        public float Height { get; }
    }

    /// <summary>
    /// An image downloaded from an address, kept as its encoded bytes.
    /// </summary>
    public class Image
    {
        internal byte[] Data { get; private set; }

        public static Image GetInstance(string url)
        {
            using (var client = new WebClient())
            {
                return new Image { Data = client.DownloadData(url) };
            }
        }
    }
}

namespace iTextSharp.text.exceptions
{
    /// <summary>
    /// Thrown when the bytes given to PdfReader are not a PDF.
    /// </summary>
    public class InvalidPdfException : Exception
    {
        public InvalidPdfException(string message, Exception inner) : base(message, inner)
        {
        }
    }
}
