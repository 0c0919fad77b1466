using Org.BouncyCastle.Cms;
using Org.BouncyCastle.X509;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using Xunit;

namespace EInvoiceTools.Tests
{
    /// <summary>
    /// Checks of what the program uploads: XML signatures, multipart bodies and signed PDFs.
    /// </summary>
    public static class Signatures
    {
        /// <summary>
        /// The node at path holds a signature that checks with the certificate.
        /// </summary>
        public static void AssertSignedAt(string xml, string path, X509Certificate2 certificate)
        {
            var document = new XmlDocument();
            document.LoadXml(xml);
            var namespaces = new XmlNamespaceManager(document.NameTable);
            namespaces.AddNamespace("ds", SignedXml.XmlDsigNamespaceUrl);
            var signature = (XmlElement)document.SelectSingleNode(path + "/ds:Signature", namespaces);
            Assert.NotNull(signature);
            var signedXml = new SignedXml(document);
            signedXml.LoadXml(signature);
            Assert.True(signedXml.CheckSignature(certificate, true), "the signature at " + path + " does not check");
        }

        /// <summary>
        /// The parts of a multipart/form-data body, by name.
        /// </summary>
        public static Dictionary<string, byte[]> Parts(byte[] body)
        {
            var latin = Encoding.GetEncoding("ISO-8859-1");
            string text = latin.GetString(body);
            string boundary = text.Substring(0, text.IndexOf("\r\n"));
            var parts = new Dictionary<string, byte[]>();
            foreach (string part in text.Split(new[] { boundary }, System.StringSplitOptions.None).Where(p => p.Contains("\r\n\r\n")))
            {
                string name = Regex.Match(part, "name=\"([^\"]*)\"").Groups[1].Value;
                int start = part.IndexOf("\r\n\r\n") + 4;
                parts[name] = latin.GetBytes(part.Substring(start, part.LastIndexOf("\r\n") - start));
            }
            return parts;
        }

        /// <summary>
        /// The signature fields of a PDF as their page objects and rectangles, after checking that
        /// every signature's CMS verifies over its own byte range with the certificate.
        /// </summary>
        public static List<string> AssertPdfSignatures(byte[] pdf, X509Certificate2 certificate)
        {
            string text = Encoding.GetEncoding("ISO-8859-1").GetString(pdf);
            var byteRanges = Regex.Matches(text, @"/ByteRange\s*\[\s*(\d+) (\d+) (\d+) (\d+)");
            Assert.NotEmpty(byteRanges);
            foreach (Match byteRange in byteRanges)
            {
                int[] range = Enumerable.Range(1, 4).Select(i => int.Parse(byteRange.Groups[i].Value)).ToArray();
                byte[] content = pdf.Skip(range[0]).Take(range[1]).Concat(pdf.Skip(range[2]).Take(range[3])).ToArray();
                // The signature's /Contents <hex> is the gap between the two ranges.
                string hex = text.Substring(range[1] + 1, range[2] - range[1] - 2);
                byte[] cms = Enumerable.Range(0, hex.Length / 2).Select(i => System.Convert.ToByte(hex.Substring(2 * i, 2), 16)).ToArray();
                var signedData = new CmsSignedData(new CmsProcessableByteArray(content), cms);
                var signer = signedData.GetSignerInfos().GetSigners().Cast<SignerInformation>().Single();
                Assert.True(signer.Verify(new X509CertificateParser().ReadCertificate(certificate.RawData)), "the signature over " + byteRange.Value + " does not verify");
            }
            return Regex.Matches(text, @"/FT\s*/Sig(?:(?!endobj).)*", RegexOptions.Singleline).Cast<Match>()
                .Select(m => Regex.Match(m.Value, @"/P\s*(\d+) 0 R").Groups[1].Value + ": " + Regex.Match(m.Value, @"/Rect\s*\[([^\]]*)\]").Groups[1].Value).ToList();
        }
    }
}
