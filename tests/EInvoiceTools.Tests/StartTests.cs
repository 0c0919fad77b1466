/*
 * These tests cover how a run starts. With no launch argument, the first dialog reports an
 * authentication error and an expired session. Sending Escape to the certificate picker ends the
 * run with no dialog, exit code 0 and nothing uploaded.
 */
using Xunit;

namespace EInvoiceTools.Tests
{
    [Collection("portal")]
    public class StartTests
    {
        readonly PortalFixture _portal;

        public StartTests(PortalFixture portal)
        {
            _portal = portal;
        }

        [Fact]
        public void WithoutLaunchArgumentTheSessionHasExpired()
        {
            var run = _portal.Run(null);

            Assert.Contains("Lỗi xác thực", run.Dialogs[0]);
            Assert.Contains("Phiên đăng nhập hết hạn", run.Dialogs[0]);
            Assert.Empty(run.Uploads);
        }

        [Fact]
        public void CancelledCertificatePickerEndsQuietly()
        {
            var run = _portal.Run(_portal.Argument("{\"taxCode\":\"0100000000\"}", "toKhai100,100"), pickerKey: "Escape");

            Assert.Empty(run.Dialogs);
            Assert.Equal(0, run.ExitCode);
            Assert.Empty(run.Uploads);
        }
    }
}
