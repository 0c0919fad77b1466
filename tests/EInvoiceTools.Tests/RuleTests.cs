/*
 * Each test runs the program against the shared portal fixture with a launch argument built from a
 * JSON claims string and an action string, then checks the resulting dialog. Most tests also
 * require that nothing was uploaded. The "portal" collection gives every test the same
 * PortalFixture instance, and xUnit runs tests in one collection one after another.
 */
using System.IO;
using Xunit;

namespace EInvoiceTools.Tests
{
    /// <summary>
    /// The rules the jobs rest on: each ends in its dialog with nothing stored.
    /// </summary>
    [Collection("portal")]
    public class RuleTests
    {
        readonly PortalFixture _portal;

        public RuleTests(PortalFixture portal)
        {
            _portal = portal;
        }

        /// <summary>
        /// Checking Uploads as well as the dialog makes a test fail when the refusal message
        /// appears but a document was still sent.
        /// </summary>
        void AssertEndsIn(RunResult run, string message)
        {
            run.AssertOnlyDialog(message);
            Assert.Empty(run.Uploads);
        }

        [Fact]
        public void TaxCodeOfAnotherCertificateIsRefused()
        {
            // The claimed taxCode differs from 0100000000, which the expected message reports as
            // the tax code on the signature.
            var run = _portal.Run(_portal.Argument("{\"taxCode\":\"0999999999\"}", "toKhai100,100"));

            AssertEndsIn(run, "Mã số thuế không trùng khớp. Mã số thuế trên chữ ký số: 0100000000, mã số thuế hợp lệ: 0999999999");
        }

        [Fact]
        public void IdentifyNumberMayStandForTheTaxCode()
        {
            // The same mismatched taxCode is accepted because identifyNumber carries 0100000000.
            // Only the success dialog is checked here, not the uploads.
            var run = _portal.Run(_portal.Argument("{\"taxCode\":\"0999999999\",\"identifyNumber\":\"0100000000\"}", "toKhai100,100"));

            run.AssertOnlyDialog("Xác thực tờ khai thành công");
        }

        [Fact]
        public void ActionWithoutItsIdIsRefused()
        {
            // The action has no ",id" part, unlike the "toKhai100,100" form used in the other
            // tests.
            var run = _portal.Run(_portal.Argument("{\"taxCode\":\"0100000000\"}", "toKhai100"));

            AssertEndsIn(run, "Thiếu tham số hệ thống. Hãy xem lại");
        }

        [Fact]
        public void OlderSignToolIsRefused()
        {
            int port = PortalFixture.FreePort();
            // This starts a second portal that reports version "2.0.0", on a free port and with
            // its own upload folder; passing port to Argument points the run at it.
            _portal.StartPortal(port, Path.Combine(_portal.Temp, "uploads-new-version"), "2.0.0");

            var run = _portal.Run(_portal.Argument("{\"taxCode\":\"0100000000\"}", "toKhai100,100", port));

            AssertEndsIn(run, "Hiện đã có phiên bản Tool ký mới nhất");
            // The new portal's own upload folder must also stay empty.
            Assert.Empty(Directory.GetFiles(Path.Combine(_portal.Temp, "uploads-new-version")));
        }

        [Fact]
        public void ExpiredTokenAsksToSignInAgain()
        {
            // The exp claim is set to a time in the past.
            var run = _portal.Run(_portal.Argument("{\"taxCode\":\"0100000000\",\"exp\":1000000000}", "toKhai100,100"));

            AssertEndsIn(run, "Phiên đăng nhập hết hạn. Hãy đăng nhập và thử lại sau");
        }

        [Fact]
        public void UnknownIdShowsThePortalsError()
        {
            // Id 999 is unknown, so the portal's error text, naming the file for that id and the
            // code NotFound, is expected in the dialog.
            var run = _portal.Run(_portal.Argument("{\"taxCode\":\"0100000000\"}", "bangTongHop400,999"));

            AssertEndsIn(run, "Lỗi: Không tìm thấy bthdlieu_999.xml - Mã lỗi: NotFound");

            run = _portal.Run(_portal.Argument("{\"taxCode\":\"0100000000\"}", "message300,999"));

            AssertEndsIn(run, "Lỗi: Không tìm thấy tbao_999.xml - Mã lỗi: NotFound");
        }

        [Fact]
        public void DocumentThatCantBeSignedIsNotSent()
        {
            // A summary without its DLieu Id, a notice without its DSCKS and a buyer's invoice whose
            // header has no invoiceId, each after the documents were downloaded.
            var cases = new[]
            {
                new[] { "summaryInvoiceSignedBySeller,31;34", "Không thấy summaryInvoiceId trong XML khi thực hiện ký xác thực thông điệp hóa đơn" },
                new[] { "message300,301", "khi thực hiện ký xác thực thông báo" },
                new[] { "invoiceSignedByBuyer,REF42", "khi thực hiện xác nhận chữ ký" },
            };
            // Each case pairs an action (c[0]) with its expected message (c[1]) and uses the same
            // claims.
            foreach (var c in cases)
            {
                AssertEndsIn(_portal.Run(_portal.Argument("{\"taxCode\":\"0100000000\"}", c[0])), c[1]);
            }
        }

        [Fact]
        public void IssuedTemplatePaperIsWarnedOf()
        {
            // The third segment, TemplatePaper, is added after the action and id.
            var run = _portal.Run(_portal.Argument("{\"taxCode\":\"0100000000\"}", "C1,62,TemplatePaper"));

            AssertEndsIn(run, "Năm 2026 đã phát hành mẫu số CT/2026/T. Vui lòng kiểm tra lại!");
        }
    }
}
