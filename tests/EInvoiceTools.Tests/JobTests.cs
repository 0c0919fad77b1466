using Newtonsoft.Json.Linq;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

namespace EInvoiceTools.Tests
{
    /// <summary>
    /// Each job of shared/JOBS.md, started from its launch argument against the portal stand-in.
    /// </summary>
    [Collection("portal")]
    public class JobTests
    {
        const string Claims = "{\"taxCode\":\"0100000000\",\"reportId\":\"51\",\"exp\":4102444800}";
        /// <summary>
        /// The name expected as signUser, issuedBy and signedBy in the uploads.
        /// </summary>
        const string Signer = "CONG TY MAU";
        readonly PortalFixture _portal;

        public JobTests(PortalFixture portal)
        {
            _portal = portal;
        }

        RunResult Run(string action, string success)
        {
            // Any error dialog, or a second dialog after the success one, fails here before the
            // upload is examined.
            var run = _portal.Run(_portal.Argument(Claims, action));
            run.AssertOnlyDialog(success);
            return run;
        }

        static JObject Json(string file)
        {
            return JObject.Parse(File.ReadAllText(file, Encoding.UTF8));
        }

        void AssertSignedJson(JObject body, string path, int documents)
        {
            Assert.Equal(Signer, (string)body["signUser"]);
            Assert.Equal(PortalFixture.TaxCode, (string)body["taxCode"]);
            // xmlSigned may come as an array or as one string. Both become a list, so the count
            // check covers either case, e.g. 2 for the invoices 11;12.
            var xmls = body["xmlSigned"] is JArray array ? array.Select(x => (string)x).ToList() : new[] { (string)body["xmlSigned"] }.ToList();
            Assert.Equal(documents, xmls.Count);
            foreach (string xml in xmls)
            {
                Signatures.AssertSignedAt(xml, path, _portal.Certificate);
            }
        }

        [Fact]
        public void RegistersTheCertificate()
        {
            var run = Run("addDigitalSignature", "Thêm chữ ký số thành công");

            var body = Json(run.Upload("POST_sign-tool_digital-signatures"));
            Assert.Equal(_portal.Certificate.SerialNumber, (string)body["idValue"]);
            Assert.Equal(Signer, (string)body["issuedBy"]);
            // NotBefore and NotAfter are local times, formatted to milliseconds to match the
            // posted strings.
            Assert.Equal(_portal.Certificate.NotBefore.ToString("yyyy-MM-dd HH:mm:ss.fff"), (string)body["fromDate"]);
            Assert.Equal(_portal.Certificate.NotAfter.ToString("yyyy-MM-dd HH:mm:ss.fff"), (string)body["thruDate"]);
        }

        [Fact]
        public void SignsTickets()
        {
            var run = Run("ticketsSignedBySeller,21", "Xác thực vé thành công");

            AssertSignedJson(Json(run.Upload("POST_ticket_draft_complete-seller-signing")), "/HDon/DSCKS/NBan", 1);
        }

        [Fact]
        public void SignsInvoicesAsSeller()
        {
            // Two ids are joined by ';', so two signed documents are expected in the upload.
            var run = Run("C1,11;12", "Xác thực hóa đơn thành công");

            AssertSignedJson(Json(run.Upload("POST_invoice_complete-seller-signing")), "/HDon/DSCKS/NBan", 2);
        }

        [Fact]
        public void SignsRegistrationForm()
        {
            var run = Run("toKhai100,100", "Xác thực tờ khai thành công");

            AssertSignedJson(Json(run.Upload("PUT_sign-tool_complete-signing-agreement_100")), "/TKhai/DSCKS/NNT", 1);
        }

        [Fact]
        public void SignsErrorNotice()
        {
            var run = Run("message300,300", "Xác thực thông báo thành công");

            // This upload is not JSON. Signatures.Parts splits it into named parts, which are read
            // as UTF-8 text below.
            var parts = Signatures.Parts(File.ReadAllBytes(run.Upload("POST_err-annouce_complete-seller-signing")));
            Assert.Equal(Signer, Encoding.UTF8.GetString(parts["signedBy"]));
            Signatures.AssertSignedAt(Encoding.UTF8.GetString(parts["signedXml"]), "/TBao/DSCKS/NNT", _portal.Certificate);
        }

        [Fact]
        public void SignsSummaryTable()
        {
            var run = Run("bangTongHop400,400", "Xác thực bảng tổng hợp thành công");

            AssertSignedJson(Json(run.Upload("PUT_sign-tool_complete-signing-data-summary-table_400")), "/BTHDLieu/DSCKS/NNT", 1);
        }

        [Fact]
        public void SignsSummaryInvoicesAndTheInvoicesInside()
        {
            var run = Run("summaryInvoiceSignedBySeller,31,SIGN-INVOICE", "Xác thực thông điệp thành công");

            var body = Json(run.Upload("POST_invoice_complete-seller-signing-summary-invoice"));
            // The action's third field must come back unchanged in signInvoice.
            Assert.Equal("SIGN-INVOICE", (string)body["signInvoice"]);
            AssertSignedJson(body, "/TDiep/CKSNNT", 1);
            string xml = (string)body["xmlSigned"][0];
            // Besides the message's own signature, each invoice inside, told apart by its DLHDon
            // Id, must carry a seller signature.
            Signatures.AssertSignedAt(xml, "//HDon[DLHDon[@Id='_32']]/DSCKS/NBan", _portal.Certificate);
            Signatures.AssertSignedAt(xml, "//HDon[DLHDon[@Id='_33']]/DSCKS/NBan", _portal.Certificate);
        }

        [Fact]
        public void BuyerSignsInvoice()
        {
            var run = Run("invoiceSignedByBuyer,REF41", "Xác thực hóa đơn thành công");

            var parts = Signatures.Parts(File.ReadAllBytes(run.Upload("POST_welteria-entry_invoices_REF41_complete-signing-buyer")));
            Assert.True(parts.ContainsKey("clientId"));
            Signatures.AssertSignedAt(Encoding.UTF8.GetString(parts["contentFile"]), "/HDon/DSCKS/NMua", _portal.Certificate);
        }

        [Fact]
        public void SignsReportAtEveryPosition()
        {
            // The action carries no id. The report comes from the token's reportId claim, so the
            // upload name is matched only up to the trailing underscore.
            var run = Run("signReport", "Ký biên bản thành công");

            var parts = Signatures.Parts(File.ReadAllBytes(run.Upload("PUT_sign-tool_complete-signing-report_")));
            var fields = Signatures.AssertPdfSignatures(parts["signedReport"], _portal.Certificate);
            // Page 2 (object 6), then page 1 (object 3), as the report's sign positions list them.
            Assert.Equal(new[] { "6: 59.5 168.4 238 252.6", "3: 327.25 168.4 505.75 252.6" }, fields);
        }

        [Fact]
        public void SignsTemplatePaper()
        {
            var run = Run("C1,61,TemplatePaper", "Xác thực mẫu thành thành công");

            var body = Json(run.Upload("POST_templatePaper_signUsb"));
            Assert.Equal("61", (string)body["templatePaperId"]);
            // Only that ip is present and non-empty is checked.
            Assert.False(string.IsNullOrEmpty((string)body["ip"]));
            Signatures.AssertSignedAt((string)body["xml"], "/CTu/DSCKS/TCTTNhap", _portal.Certificate);
        }

        [Fact]
        public void TemplatePaperSignedAgainHoldsOnlyTheNewSignature()
        {
            var run = Run("C1,63,TemplatePaper", "Xác thực mẫu thành thành công");

            string xml = (string)Json(run.Upload("POST_templatePaper_signUsb"))["xml"];
            // Exactly one "<Signature " tag may remain after signing, and the check below requires
            // it to verify with the fixture certificate.
            Assert.Single(Regex.Matches(xml, "<Signature ").Cast<Match>());
            Signatures.AssertSignedAt(xml, "/CTu/DSCKS/TCTTNhap", _portal.Certificate);
        }

        [Fact]
        public void SignsAccountingDocument()
        {
            var run = Run("C1,71,AccountingDocuments", "Xác thực mẫu thành thành công");

            var body = Json(run.Upload("POST_accounting-documents_signUsb"));
            Assert.Equal("71", (string)body["accounting_documentsId"]);
            Signatures.AssertSignedAt((string)body["xml"], "/CTu/DSCKS/TCTTNhap", _portal.Certificate);
        }

        [Fact]
        public void SignsPdfFile()
        {
            // This folder serves as the program's working folder, and the signed copy
            // PDF-Signed.pdf is looked for there.
            string folder = Directory.CreateDirectory(Path.Combine(_portal.Temp, "pdf-file")).FullName;
            string source = Path.Combine(folder, "contract.pdf");
            File.Copy(Path.Combine(_portal.Root, "stubs/PortalStub/data/report_51.pdf"), source);

            var run = _portal.Run(source, folder);

            // The certificate picker is answered but not recorded, so an empty list means no
            // message box appeared.
            Assert.Empty(run.Dialogs);
            var fields = Signatures.AssertPdfSignatures(File.ReadAllBytes(Path.Combine(folder, "PDF-Signed.pdf")), _portal.Certificate);
            Assert.Equal(new[] { "6: 0 0 140 90" }, fields);
        }
    }
}
