// Part of the stand-in for iTextSharp 5 (see Stamping.cs): the members SignPDF calls, in
// iTextSharp's namespaces.
extern alias lgpl;
using System;
using System.Net;

namespace iTextSharp.text
{
    public class Rectangle
    {
        internal Rectangle(lgpl::iTextSharp.text.Rectangle inner)
        {
            Inner = inner;
        }

        public Rectangle(float x1, float y1, float x2, float y2) : this(new lgpl::iTextSharp.text.Rectangle(x1, y1, x2, y2))
        {
        }

        internal lgpl::iTextSharp.text.Rectangle Inner { get; }
        public float Width => Inner.Width;
        public float Height => Inner.Height;
    }

    /// <summary>
    /// An image downloaded from an address.
    /// </summary>
    public class Image
    {
        internal lgpl::iTextSharp.text.Image Inner { get; private set; }

        public static Image GetInstance(string url)
        {
            using (var client = new WebClient())
            {
                return new Image { Inner = lgpl::iTextSharp.text.Image.GetInstance(client.DownloadData(url)) };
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
