// Part of the stand-in for iTextSharp 5 (see Stamping.cs): the external signature and the detached
// CMS signing, handed on to iTextSharp.LGPLv2.Core.
extern alias lgpl;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using BcCertificate = Org.BouncyCastle.X509.X509Certificate;
using Lgpl = lgpl::iTextSharp.text.pdf.security;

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

        string GetHashAlgorithm();

        string GetEncryptionAlgorithm();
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

        public string GetHashAlgorithm() => _hashAlgorithm.Name;

        public string GetEncryptionAlgorithm() => "RSA";
    }

    public static class MakeSignature
    {
        /// <summary>
        /// Draws the signature graphic alone in the field, then signs the PDF with an
        /// adbe.pkcs7.detached CMS by externalSignature, with the chain's certificates, and closes
        /// the appearance's output.
        /// </summary>
        public static void SignDetached(PdfSignatureAppearance sap, IExternalSignature externalSignature, ICollection<BcCertificate> chain, object crlList, object ocspClient, object tsaClient, int estimatedSize, CryptoStandard sigtype)
        {
            if (sap.SignatureGraphic != null)
            {
                var box = sap.Inner.Rect;
                sap.Inner.GetLayer(2).AddImage(sap.SignatureGraphic.Inner, box.Width, 0, 0, box.Height, 0, 0);
            }
            Lgpl.MakeSignature.SignDetached(sap.Inner, new ExternalSignature(externalSignature), chain, null, null, null, estimatedSize, Lgpl.CryptoStandard.Cms);
        }

        private class ExternalSignature : Lgpl.IExternalSignature
        {
            private readonly IExternalSignature _signature;

            public ExternalSignature(IExternalSignature signature)
            {
                _signature = signature;
            }

            public byte[] Sign(byte[] message) => _signature.Sign(message);

            public string GetHashAlgorithm() => _signature.GetHashAlgorithm();

            public string GetEncryptionAlgorithm() => _signature.GetEncryptionAlgorithm();
        }
    }
}
