/*
 * Signs an XML document with an enveloped XML-DSig signature over the element whose Id is "_" plus
 * signDataId and over a signed SigningTime object, then returns the document as trimmed UTF-8
 * bytes. Before signing, it removes every ds:Signature element anywhere in the document. Its ids
 * are fixed ("SignatureId", "SigningTimeId") instead of carrying a per-signature suffix as invoice
 * signing does. The Signature element is appended under the node selected by signPathNode, and any
 * leading XML declaration is dropped.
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
    class SignTemplatePaperXml
    {
        public static byte[] ExecSignData(byte[] data, string signDataId, string signPathNode, RSA Key, X509Certificate MSCert)
        {
            XmlDocument doc = new XmlDocument();
            doc.PreserveWhitespace = false;
            using (MemoryStream ms = new MemoryStream(data))
            {
                doc.Load(ms);
            }

            XmlNamespaceManager xchm = new XmlNamespaceManager(doc.NameTable);
            // Registers the ds prefix for the XML-DSig namespace, so the removal query below and
            // signPathNode may both use ds: prefixes.
            xchm.AddNamespace("ds", SignedXml.XmlDsigNamespaceUrl);
            // Existing XML-DSig Signature elements anywhere are removed first, so re-signing
            // replaces rather than adds; this must happen before SignedXml reads the document.
            var nodePaths = doc.SelectNodes("//ds:Signature", xchm);
            if (nodePaths != null)
            {
                foreach (XmlNode node in nodePaths)
                {
                    // Each signature is detached from its own parent, wherever it sits in the
                    // tree.
                    node.ParentNode.RemoveChild(node);
                }
            }

            SignedXml signedXml = new SignedXml(doc);

            signedXml.SigningKey = Key;

            // Because the id is fixed, the SignatureProperty Target below is always
            // "#SignatureId".
            signedXml.Signature.Id = "SignatureId";

            signedXml.SignedInfo.SignatureMethod = "http://www.w3.org/2001/04/xmldsig-more#rsa-sha256";

            Reference reference1 = new Reference();
            // The document must already contain an element whose Id-style attribute is "_" plus
            // signDataId; otherwise ComputeSignature throws.
            reference1.Uri = "#_" + signDataId;

            XmlDsigEnvelopedSignatureTransform signatureEvelopPath = new XmlDsigEnvelopedSignatureTransform();
            // The enveloped transform leaves the Signature element out of the digest, so appending
            // it inside the referenced element keeps the digest valid.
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
            XmlElement xadesSignatureProperties = doc.CreateElement("SignatureProperties");

            DataObject dataObject1 = new DataObject();
            dataObject1.Id = "SigningTimeId";
            // The properties element is attached while still empty; its SignatureProperty and
            // SigningTime children are appended below, before ComputeSignature.
            dataObject1.Data = xadesSignatureProperties.SelectNodes(".");
            signedXml.AddObject(dataObject1);

            Reference reference2 = new Reference();
            // The second reference points at the object's fixed Id, so the signing time is covered
            // by the signature value.
            reference2.Uri = "#SigningTimeId";
            signedXml.AddReference(reference2);
            reference2.DigestMethod = "http://www.w3.org/2001/04/xmlenc#sha256";

            // Add SignatureProperty to SignatureProperties
            XmlElement xmlSignatureProperty = doc.CreateElement("SignatureProperty");
            xmlSignatureProperty.SetAttribute("Id", "SignatureProperty");
            xmlSignatureProperty.SetAttribute("Target", "#" + signedXml.Signature.Id);
            xadesSignatureProperties.AppendChild(xmlSignatureProperty);

            XmlElement xmlSigningTime = doc.CreateElement("SigningTime");
            // The "s" format writes local time as yyyy-MM-ddTHH:mm:ss with no zone offset.
            xmlSigningTime.InnerText = string.Format("{0:s}", DateTime.Now);
            xmlSignatureProperty.AppendChild(xmlSigningTime);
            // Must run after the key, both references, KeyInfo and the object are set; GetXml then
            // returns the resulting Signature element.
            signedXml.ComputeSignature();

            XmlElement xmlSignature = signedXml.GetXml();

            XmlNode posSign = doc.SelectSingleNode(signPathNode, xchm);
            // The signature is inserted only after it has been computed; signPathNode may use the
            // ds prefix registered above.
            posSign.AppendChild(doc.ImportNode(xmlSignature, true));

            if (doc.FirstChild is XmlDeclaration)
            {
                // found it
                doc.RemoveChild(doc.FirstChild);
            }
            // Trim strips any whitespace around the serialized text, so the returned bytes start
            // and end with markup.
            string outerXml = doc.OuterXml.Trim();
            Console.WriteLine(outerXml);
            byte[] bytesOuterXml = System.Text.Encoding.UTF8.GetBytes(outerXml);
            return bytesOuterXml;
        }
    }
}
