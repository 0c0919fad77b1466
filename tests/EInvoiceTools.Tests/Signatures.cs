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
        /// The signature fields of a PDF as their rectangles, after checking that the last
        /// signature's CMS verifies over its byte range with the certificate.
        /// </summary>
        public static List<string> AssertLastPdfSignature(byte[] pdf, X509Certificate2 certificate)
        {
            string text = Encoding.GetEncoding("ISO-8859-1").GetString(pdf);
            var signatures = Regex.Matches(text, @"/Contents\s*<([0-9A-Fa-f]+)>\s*/ByteRange\s*\[\s*(\d+) (\d+) (\d+) (\d+)");
            Assert.NotEmpty(signatures);
            var last = signatures[signatures.Count - 1].Groups;
            int[] range = Enumerable.Range(2, 4).Select(i => int.Parse(last[i].Value)).ToArray();
            byte[] content = pdf.Skip(range[0]).Take(range[1]).Concat(pdf.Skip(range[2]).Take(range[3])).ToArray();
            string hex = last[1].Value;
            byte[] cms = Enumerable.Range(0, hex.Length / 2).Select(i => System.Convert.ToByte(hex.Substring(2 * i, 2), 16)).ToArray();
            var signedData = new CmsSignedData(new CmsProcessableByteArray(content), cms);
            var signer = signedData.GetSignerInfos().GetSigners().Cast<SignerInformation>().Single();
            Assert.True(signer.Verify(new X509CertificateParser().ReadCertificate(certificate.RawData)));
            return Regex.Matches(text, @"/FT\s*/Sig(?:(?!endobj).)*?/Rect\s*\[([^\]]*)\]", RegexOptions.Singleline).Cast<Match>().Select(m => m.Groups[1].Value).ToList();
        }
    }
}
