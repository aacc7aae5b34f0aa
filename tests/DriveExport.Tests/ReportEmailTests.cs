/*
 * Runs an export with only the report enabled against a local SMTP server and checks the mail it
 * receives. The sender must be the domain admin, both semicolon-separated recipients must appear
 * comma-separated in the To header, and the body must hold the HTML report heading.
 */
using DriveExportLIB;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace DriveExport.Tests
{
    public class ReportEmailTests
    {
        [Fact]
        public void ReportIsMailedToEveryRecipientFromTheAdmin()
        {
            using (var d = new TestDomain())
            {
                // Binding to port 0 lets the system pick a free port, which is then released so
                // the SMTP process can bind it.
                var listener = new TcpListener(IPAddress.Loopback, 0);
                listener.Start();
                int port = ((IPEndPoint)listener.LocalEndpoint).Port;
                listener.Stop();
                string maildir = Path.Combine(d.Root, "maildir");
                // a real SMTP server on this machine (Debian's python3-aiosmtpd), keeping what it gets in a maildir
                var smtp = Process.Start(new ProcessStartInfo("/usr/bin/python3", $"-m aiosmtpd -n -l 127.0.0.1:{port} -c aiosmtpd.handlers.Mailbox {maildir}") { UseShellExecute = false });
                try
                {
                    // Waits up to about ten seconds, 100 tries of 100 ms, for the server to accept
                    // connections before the export starts.
                    for (int i = 0; i < 100 && !Listening(port); i++) Thread.Sleep(100);
                    var cfg = d.Config();
                    cfg.SkipUserDrives = true;
                    cfg.SendReportEmail = true;
                    cfg.SMTPServer = "127.0.0.1";
                    cfg.SMTPPort = port;
                    cfg.EmailToAddresses = "ops@example.com;boss@example.com";

                    Assert.Equal(ExitCode.OK, d.Run(cfg));

                    string mail = File.ReadAllText(Directory.GetFiles(Path.Combine(maildir, "new")).Single());
                    Assert.Contains("From: admin@example.com", mail);
                    Assert.Contains("To: ops@example.com, boss@example.com", mail);
                    Assert.Contains("<h2>DriveExport Report - example.com</h2>", mail);
                }
                finally
                {
                    smtp.Kill();
                }
            }
        }

        /// <summary>
        /// True when a TCP connection to the port succeeds; the connection is closed at once.
        /// </summary>
        private static bool Listening(int port)
        {
            try { using (new TcpClient("127.0.0.1", port)) return true; } catch (SocketException) { return false; }
        }
    }
}
