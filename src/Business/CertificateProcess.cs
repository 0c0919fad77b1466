/*
 * Lets the user pick a signing certificate from the current user's personal store through a
 * Windows selection dialog and returns one certificate, or null when none is chosen.
 */
using System;
using System.Linq;
using System.Security.Cryptography.X509Certificates;

namespace EInvoiceTools.Business
{
    public class CertificateProcess
    {
        public CertificateProcess()
        {

        }

        public X509Certificate2 GetCertificate2()
        {
            X509Store store = new X509Store("my");
            store.Open((OpenFlags.ReadOnly));

            X509Certificate2Collection collection = store.Certificates;

            // Keeps only certificates whose validity period contains the current local time;
            // passing false skips chain validation, so certificates that are in date but untrusted
            // still appear.
            X509Certificate2Collection timeValidCollection = collection.Find(X509FindType.FindByTimeValid, DateTime.Now, false);
            X509Certificate2Collection collectionChosen =
               X509Certificate2UI.SelectFromCollection(timeValidCollection, "Chọn chữ ký số", "Chọn một chứng chỉ từ danh sách sau để nhận thông tin về chứng chỉ đó", X509SelectionFlag.MultiSelection);
            Console.WriteLine("Number of certificates: {0}{1}", collectionChosen.Count, Environment.NewLine);
            if (collectionChosen.Count == 0)
            {
                //trường hợp không chọn cert
                return null;
            }
            // The dialog allows several selections, but only the first chosen certificate is
            // returned.
            X509Certificate2 cert = collectionChosen[0];
            return cert;
        }
    }
}
