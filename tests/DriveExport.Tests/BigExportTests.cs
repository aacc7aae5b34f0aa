/*
 * Checks that a document too big to export is reported as an error by default, and that it is
 * exported byte for byte and counted in WA1OK once ActivateWA1 is set.
 */
using DriveExportLIB;
using System.IO;
using Xunit;

namespace DriveExport.Tests
{
    public class BigExportTests
    {
        [Fact]
        public void DocumentOverTheExportLimitExportsOnlyWithWorkAround1()
        {
            using (var d = new TestDomain())
            {
                // Eleven MB of zeros with a non-zero last byte, so a truncated copy would fail the
                // final comparison.
                byte[] big = new byte[11 * 1024 * 1024];
                big[big.Length - 1] = 7;
                d.Put("users/alice@example.com/Big.gdoc", big);
                var cfg = d.Config();
                cfg.UserFilter = "alice@example.com";

                Assert.Equal(ExitCode.DOCUMENT_ERROR_PRESENT, d.Run(cfg));
                Assert.Equal("ERROR", d.Result("Big"));

                cfg.ActivateWA1 = true;
                Assert.Equal(ExitCode.OK, d.Run(cfg, out Exporter ex));
                Assert.Equal("OK", d.Result("Big"));
                Assert.Equal(1, ex.Counters.WA1OK);
                Assert.Equal(big, File.ReadAllBytes(Path.Combine(d.Out, "alice@example.com", "Big.docx")));
            }
        }
    }
}
