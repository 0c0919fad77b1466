/*
 * Applies visible, detached CMS signatures with SHA-256 to PDFs using one X.509 certificate.
 * SignWithThisCert works on in-memory documents. Each item gives its bytes, a file name and a list
 * of signature positions. The method signs once per position, rereading each output so that the
 * next signature is added to the last one. SignWithThisCert2File signs a disk file once on its
 * last page and then ends the process. Both fetch the signature picture from a configured URL,
 * passing the label text and the box size as query parameters.
 */
using EInvoiceTools.Common;
using iTextSharp.text;
using iTextSharp.text.pdf;
using iTextSharp.text.pdf.security;
using Org.BouncyCastle.X509;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;

namespace EInvoiceTools.Business
{
    public class SignPDF
    {
        public static ArrayList SignWithThisCert(dynamic listPDFs, X509Certificate2 cert)
        {
            ArrayList returnList = new ArrayList();
            foreach (var item in listPDFs)
            {
                // The chain holds only the signer's own certificate, converted to BouncyCastle
                // form.
                X509CertificateParser cp = new X509CertificateParser();
                Org.BouncyCastle.X509.X509Certificate[] chain = new Org.BouncyCastle.X509.X509Certificate[]{
                    cp.ReadCertificate(cert.RawData)
                    };

                IExternalSignature externalSignature = new X509Certificate2Signature(cert, "SHA-256");
                PdfReader pdfReader = new PdfReader((byte[])item.data);
                MemoryStream signedPdf = null;

                foreach (dynamic signPosition in item.signPositions)
                {
                    signedPdf = new MemoryStream();

                    // Append mode adds each signature as an incremental update, so signatures made
                    // in earlier iterations stay valid; '\0' keeps the source PDF version.
                    PdfStamper pdfStamper = PdfStamper.CreateSignature(pdfReader, signedPdf, '\0', null, true);

                    // The px, py, width and height values are fractions of the page size, and py
                    // is measured from the top. For example, on a 595x842 page with 0.1, 0.1, 0.3
                    // and 0.05, the box is x 59.5 to 238 and y 757.8 down to 715.7.
                    Rectangle rect = pdfReader.GetPageSize((int)signPosition.page);
                    float x1 = rect.Width * (float)signPosition.px;
                    float y1 = rect.Height - (rect.Height * (float)signPosition.py);
                    float x2 = x1 + (rect.Width * (float)signPosition.width);
                    float y2 = y1 - (rect.Height * (float)signPosition.height);

                    PdfSignatureAppearance signatureAppearance = pdfStamper.SignatureAppearance;
                    signatureAppearance.SignDate = DateTime.Now;
                    string imageUrl = "Ký bởi: " + cert.GetNameInfo(X509NameType.DnsName, false);

                    // The reason line is added only when the position has the key and it is true,
                    // so positions without the key carry no reason.
                    if (signPosition.ContainsKey("enableReason") && (bool)signPosition.enableReason)
                    {
                        imageUrl += "\r\nLí Do: " + signPosition.reason;
                    }

                    imageUrl += "\r\nNgày ký: " + DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss");

                    // The label is URL-escaped, and the box size is sent truncated to whole points
                    // so the picture matches the box.
                    imageUrl = AppConfig.Instance.ReportSignImageUrl + "?data=" + Uri.EscapeUriString(imageUrl) + "&width=" + Math.Abs((int)(x2 - x1)) + "&height=" + Math.Abs((int)(y1 - y2));

                    signatureAppearance.SignatureGraphic = Image.GetInstance(imageUrl);

                    // A fresh GUID gives each signature field a unique name within the document.
                    Guid signUUID = Guid.NewGuid();
                    String signUUIDString = signUUID.ToString();

                    signatureAppearance.SetVisibleSignature(new Rectangle(x1, y1, x2, y2), (int)signPosition.page, signUUIDString);
                    signatureAppearance.SignatureRenderingMode = PdfSignatureAppearance.RenderingMode.GRAPHIC;

                    try
                    {
                        // An estimated size of 0 leaves the size of the signature container to
                        // iText, and no CRL, OCSP or timestamp is added.
                        MakeSignature.SignDetached(signatureAppearance, externalSignature, chain, null, null, null, 0, CryptoStandard.CMS);
                    }
                    catch (Exception)
                    {
                        // Any signing failure is reported as a wrong PIN or a cancel by the user,
                        // and the whole application then exits.
                        MessageBox.Show("Sai mã PIN hoặc người dùng hủy bỏ hành động ký", "Lỗi ký tài liệu", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        Environment.Exit(0);
                    }

                    var pdfData = signedPdf.ToArray();
                    // Rereading the signed bytes makes the next position sign the newest revision.
                    pdfReader = new PdfReader(pdfData);
                }

                // signedData is the stream from the last position only, and it is null when an
                // item has no positions.
                returnList.Add(new Dictionary<string, dynamic>
                {
                    { "fileName", item.fileName },
                    { "signedData", signedPdf }
                });
            }
            return returnList;
        }

        public static async void SignWithThisCert2File(string PDFfile, X509Certificate2 cert)
        {
            // Set source and destination PDF file name
            string SourcePdfFileName = PDFfile;
            string DestPdfFileName = "PDF-Signed.pdf";

            // Create list of certificates may be included into chain
            X509CertificateParser cp = new X509CertificateParser();
            Org.BouncyCastle.X509.X509Certificate[] chain = new Org.BouncyCastle.X509.X509Certificate[]{
                cp.ReadCertificate(cert.RawData)
                };

            // Create object to sign a signature
            IExternalSignature externalSignature = new X509Certificate2Signature(cert, "SHA-256");

            PdfReader pdfReader = new PdfReader(PDFfile);
            // The output goes to a fixed name in the current directory and replaces any existing
            // file.
            FileStream signedPdf = new FileStream(DestPdfFileName, FileMode.Create);

            PdfStamper pdfStamper = PdfStamper.CreateSignature(pdfReader, signedPdf, '\0', null, true);
            PdfSignatureAppearance signatureAppearance = pdfStamper.SignatureAppearance;
            string imageUrl = "Ký bởi: " + cert.GetNameInfo(X509NameType.DnsName, false);
            imageUrl += "\r\nNgày ký: " + DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss");
            imageUrl = AppConfig.Instance.FileSignImageUrl + "?data=" + Uri.EscapeUriString(imageUrl) + "&width=" + Math.Abs(140) + "&height=" + Math.Abs(90);

            signatureAppearance.SignatureGraphic = iTextSharp.text.Image.GetInstance(imageUrl);

            Guid signUUID = Guid.NewGuid();
            String signUUIDString = signUUID.ToString();

            // The box is 140 by 90 points at the bottom-left corner of the last page.
            signatureAppearance.SetVisibleSignature(new Rectangle(0, 0, 140, 90), pdfReader.NumberOfPages, signUUIDString);
            signatureAppearance.SignatureRenderingMode = PdfSignatureAppearance.RenderingMode.GRAPHIC;

            MakeSignature.SignDetached(signatureAppearance, externalSignature, chain, null, null, null, 0, CryptoStandard.CMS);

            // The process ends right after signing, so nothing runs after this call.
            Environment.Exit(0);
        }
    }
}
