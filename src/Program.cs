/*
 * Starts the tool. Without a certificate it quits. With one, a first argument naming an existing
 * .pdf file is signed directly and no window opens; otherwise the main form runs.
 */
using EInvoiceTools.Business;
using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;

namespace EInvoiceTools
{
    static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            // WinForms requires this call before the first window is created.
            Application.SetCompatibleTextRenderingDefault(false);
            X509Certificate2 cert = new CertificateProcess().GetCertificate2();
            if (cert == null)
            {
                return;
            }
            if (args.Length > 0 && args[0].EndsWith(".pdf", StringComparison.OrdinalIgnoreCase) && File.Exists(args[0]))
            {
                SignPDF.SignWithThisCert2File(args[0], cert);
                return;
            }
            Application.Run(new Form1(cert, args));
        }
    }
}
