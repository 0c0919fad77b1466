/*
 * Signs an XML document with an enveloped XML-DSig signature and returns the signed document as
 * UTF-8 bytes. The signature covers two references: the element whose Id is "_" plus signDataId,
 * and a signed object holding a SignatureProperties block with the signing time. The ids of the
 * signature and of that object are suffixed with the last segment of signPathNode and with
 * signDataId, so several signatures in one document get distinct ids. The finished Signature
 * element is appended under the node that signPathNode selects, and any leading XML declaration is
 * dropped.
 */
using System;
using System.Text;
using System.Xml;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;
using System.IO;
using System.Security.Cryptography.Xml;

namespace EInvoiceTools.Business
{
    public class SignInvoiceXml
    {
        public static byte[] ExecSignData(byte[] data, string signDataId, string signPathNode, RSA Key, X509Certificate MSCert)
        {
            string[] parts = signPathNode.Split('/');
            // For signPathNode "Invoice/Signatures/Seller" and signDataId "42", tagInvoice is
            // "-Seller-42", so the signature id becomes "SignatureId-Seller-42".
            string tagInvoice = "-" + parts[parts.Length - 1] + "-" + signDataId;
            XmlDocument doc = new XmlDocument();
            doc.PreserveWhitespace = false;

            using (MemoryStream ms = new MemoryStream(data))
            {
                doc.Load(ms);
            }
            XmlNamespaceManager xchm = new XmlNamespaceManager(doc.NameTable);
            SignedXml signedXml = new SignedXml(doc);

            signedXml.SigningKey = Key;

            signedXml.Signature.Id = "SignatureId" + tagInvoice;

            signedXml.SignedInfo.SignatureMethod = "http://www.w3.org/2001/04/xmldsig-more#rsa-sha256";

            Reference reference1 = new Reference();
            // SignedXml resolves "#_42" to the element carrying that value in an Id-style
            // attribute, so the loaded document must already contain it or ComputeSignature
            // throws.
            reference1.Uri = "#_" + signDataId;

            XmlDsigEnvelopedSignatureTransform signatureEvelopPath = new XmlDsigEnvelopedSignatureTransform();
            // The enveloped transform leaves the Signature element out of the digest, so the
            // digest still matches if the signature is placed inside the referenced element.
            reference1.AddTransform(signatureEvelopPath);
            reference1.DigestMethod = "http://www.w3.org/2001/04/xmlenc#sha256";
            signedXml.AddReference(reference1);

            // Add KeyInfo to signedXml
            KeyInfo keyInfo1 = new KeyInfo();
            KeyInfoX509Data keyInfoX509Data1 = new KeyInfoX509Data(MSCert);
            keyInfoX509Data1.AddSubjectName(MSCert.Subject);
            keyInfo1.AddClause(keyInfoX509Data1);
            signedXml.KeyInfo = keyInfo1;

            // Create signature properties
            XmlElement xadesSignatureProperties = doc.CreateElement("SignatureProperties", ""); // --  KHONG DUOC SUA, BEN CA THUC HIEN KI BEN KIA

            DataObject dataObject1 = new DataObject();
            dataObject1.Id = "SigningTimeId" + tagInvoice;
            // The properties element is attached as a signed object while still empty; its
            // SignatureProperty and SigningTime children are appended below, after this assignment
            // and before ComputeSignature.
            dataObject1.Data = xadesSignatureProperties.SelectNodes(".");
            signedXml.AddObject(dataObject1);

            Reference reference2 = new Reference();
            // The second reference points at the object's Id, so the signing time is covered by
            // the signature value.
            reference2.Uri = "#SigningTimeId" + tagInvoice;
            signedXml.AddReference(reference2);
            reference2.DigestMethod = "http://www.w3.org/2001/04/xmlenc#sha256";

            // Add SignatureProperty to SignatureProperties
            XmlElement xmlSignatureProperty = doc.CreateElement("SignatureProperty");
            xmlSignatureProperty.SetAttribute("Id", "SignatureProperty");  //  KHONG DUOC SUA, BEN CA THUC HIEN KI BEN KIA
            // Target points back at the signature's own id, for example "#SignatureId-Seller-42".
            xmlSignatureProperty.SetAttribute("Target", "#" + signedXml.Signature.Id); //  KHONG DUOC SUA, BEN CA THUC HIEN KI BEN KIA
            xadesSignatureProperties.AppendChild(xmlSignatureProperty);

            XmlElement xmlSigningTime = doc.CreateElement("SigningTime");  //  KHONG DUOC SUA, BEN CA THUC HIEN KI BEN KIA
            // The "s" format writes local time as yyyy-MM-ddTHH:mm:ss with no zone offset.
            xmlSigningTime.InnerText = string.Format("{0:s}", DateTime.Now);
            xmlSignatureProperty.AppendChild(xmlSigningTime);
            // Must run after the key, both references, KeyInfo and the object are set; GetXml then
            // returns the Signature element built from them.
            signedXml.ComputeSignature();

            XmlElement xmlSignature = signedXml.GetXml();

            // xchm has no prefixes registered, so signPathNode is evaluated as an XPath without
            // namespace prefixes; the signature is inserted only after it has been computed.
            XmlNode posSign = doc.SelectSingleNode(signPathNode, xchm);
            posSign.AppendChild(doc.ImportNode(xmlSignature, true));

            if (doc.FirstChild is XmlDeclaration)
            {
                // found it
                doc.RemoveChild(doc.FirstChild);
            }
            string outerXml = doc.OuterXml;
            Console.WriteLine(outerXml);
            // Encoding.GetBytes writes no byte order mark, so the result holds only the UTF-8 text
            // of the document.
            byte[] bytesOuterXml = System.Text.Encoding.UTF8.GetBytes(outerXml);
            return bytesOuterXml;
        }
    }
}
