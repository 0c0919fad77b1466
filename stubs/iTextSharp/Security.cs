// Part of the stand-in for iTextSharp 5 (see Stamping.cs): the external signature and the detached
// CMS signing, built with Portable.BouncyCastle.
using iTextSharp.text.pdf;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Cms;
using Org.BouncyCastle.Asn1.Nist;
using PkcsObjectIdentifiers = Org.BouncyCastle.Asn1.Pkcs.PkcsObjectIdentifiers;
using AlgorithmIdentifier = Org.BouncyCastle.Asn1.X509.AlgorithmIdentifier;
using X509CertificateStructure = Org.BouncyCastle.Asn1.X509.X509CertificateStructure;
using PdfSharp.Drawing;
using PdfSharp.Pdf.Annotations;
using PdfSharp.Pdf.Signatures;
using System;
using Attribute = Org.BouncyCastle.Asn1.Cms.Attribute;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using BcCertificate = Org.BouncyCastle.X509.X509Certificate;

namespace iTextSharp.text.pdf.security
{
    public enum CryptoStandard
    {
        CMS
    }

    public interface IExternalSignature
    {
        /// <summary>
        /// Hashes the message and signs the hash.
        /// </summary>
        byte[] Sign(byte[] message);
    }

    /// <summary>
    /// Signs with the RSA key of a certificate.
    /// </summary>
    public class X509Certificate2Signature : IExternalSignature
    {
        private readonly X509Certificate2 _certificate;
        private readonly HashAlgorithmName _hashAlgorithm;

        public X509Certificate2Signature(X509Certificate2 certificate, string hashAlgorithm)
        {
            _certificate = certificate;
            _hashAlgorithm = new HashAlgorithmName(hashAlgorithm.Replace("-", ""));
        }

        public byte[] Sign(byte[] message)
        {
            return _certificate.GetRSAPrivateKey().SignData(message, _hashAlgorithm, RSASignaturePadding.Pkcs1);
        }
    }

    public static class MakeSignature
    {
        /// <summary>
        /// Writes the PDF with a visible signature field to the appearance's output and closes it.
        /// The signature is an adbe.pkcs7.detached CMS: SHA-256 digest of the byte range in the
        /// signed attributes, signed by externalSignature, with the chain's certificates.
        /// </summary>
        public static void SignDetached(PdfSignatureAppearance sap, IExternalSignature externalSignature, ICollection<BcCertificate> chain, object crlList, object ocspClient, object tsaClient, int estimatedSize, CryptoStandard sigtype)
        {
            var document = sap.Reader.Document;
            var options = new DigitalSignatureOptions
            {
                PageIndex = sap.Page - 1,
                Rectangle = new XRect(sap.Rect.Left, sap.Rect.Bottom, sap.Rect.Width, sap.Rect.Height),
                AppearanceHandler = new ImageAppearance(sap.SignatureGraphic),
            };
            // PDFsharp names every new signature field "Signature1" and takes no other name, so the
            // field an earlier signing left under that name takes the given one: no two fields of
            // the document share a name.
            foreach (var field in document.Internals.GetAllObjects().OfType<PdfSharp.Pdf.PdfDictionary>())
            {
                if (field.Elements.GetName("/FT") == "/Sig" && field.Elements.GetString("/T") == "Signature1")
                {
                    field.Elements.SetString("/T", sap.FieldName);
                }
            }
            var signer = new CmsSigner(externalSignature, chain, sap.SignDate, estimatedSize == 0 ? 8192 : estimatedSize);
            DigitalSignatureHandler.ForDocument(document, signer, options);
            document.Save(sap.Output, true);
        }

        private class ImageAppearance : IAnnotationAppearanceHandler
        {
            private readonly Image _image;

            public ImageAppearance(Image image)
            {
                _image = image;
            }

            public void DrawAppearance(XGraphics gfx, XRect rect)
            {
                if (_image != null)
                {
                    gfx.DrawImage(XImage.FromStream(new MemoryStream(_image.Data)), 0, 0, rect.Width, rect.Height);
                }
            }
        }

        private class CmsSigner : IDigitalSigner
        {
            private readonly IExternalSignature _signature;
            private readonly ICollection<BcCertificate> _chain;
            private readonly DateTime _signDate;
            private readonly int _size;

            public CmsSigner(IExternalSignature signature, ICollection<BcCertificate> chain, DateTime signDate, int size)
            {
                _signature = signature;
                _chain = chain;
                _signDate = signDate;
                _size = size;
            }

            public string CertificateName => _chain.First().SubjectDN.ToString();

            public Task<int> GetSignatureSizeAsync()
            {
                return Task.FromResult(_size);
            }

            public Task<byte[]> GetSignatureAsync(Stream stream)
            {
                // The ranged stream can't be copied; it is read by its length from the start.
                stream.Position = 0;
                var content = new byte[stream.Length];
                int read = 0;
                while (read < content.Length)
                {
                    read += stream.Read(content, read, content.Length - read);
                }
                byte[] digest;
                using (var sha256 = SHA256.Create())
                {
                    digest = sha256.ComputeHash(content);
                }

                var signedAttributes = new DerSet(
                    new Attribute(CmsAttributes.ContentType, new DerSet(PkcsObjectIdentifiers.Data)),
                    new Attribute(CmsAttributes.SigningTime, new DerSet(new Time(_signDate.ToUniversalTime()))),
                    new Attribute(CmsAttributes.MessageDigest, new DerSet(new DerOctetString(digest))));
                var signatureValue = _signature.Sign(signedAttributes.GetEncoded(Asn1Encodable.Der));

                var signerCertificate = _chain.First();
                var sha256Algorithm = new AlgorithmIdentifier(NistObjectIdentifiers.IdSha256, DerNull.Instance);
                var signerInfo = new SignerInfo(
                    new SignerIdentifier(new IssuerAndSerialNumber(signerCertificate.IssuerDN, new DerInteger(signerCertificate.SerialNumber))),
                    sha256Algorithm,
                    signedAttributes,
                    new AlgorithmIdentifier(PkcsObjectIdentifiers.RsaEncryption, DerNull.Instance),
                    new DerOctetString(signatureValue),
                    null);
                var certificates = new DerSet(_chain.Select(c => (Asn1Encodable)X509CertificateStructure.GetInstance(c.GetEncoded())).ToArray());
                var signedData = new SignedData(
                    new DerSet(sha256Algorithm),
                    new ContentInfo(PkcsObjectIdentifiers.Data, null),
                    certificates,
                    null,
                    new DerSet(signerInfo));
                return Task.FromResult(new ContentInfo(PkcsObjectIdentifiers.SignedData, signedData).GetEncoded(Asn1Encodable.Der));
            }
        }
    }
}
