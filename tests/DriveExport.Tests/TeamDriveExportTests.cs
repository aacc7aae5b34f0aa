/*
 * Tests team drive export against a laid-out domain. The cases cover members, a drive whose only
 * member is outside the domain, both ways of collecting drives, a rename, the license's document
 * quota, and the list and skip files.
 */
using DriveExportLIB;
using System.IO;
using Xunit;

namespace DriveExport.Tests
{
    public class TeamDriveExportTests
    {
        private static DriveExportConfig LayOutDrives(TestDomain d)
        {
            // Each line is id|name|member emails. The first member of td1 is the suspended user,
            // and td3 has only a member from another domain.
            d.Text("drives.txt", "td1|Marketing|carol@example.com alice@example.com bob@example.com", "td2|Finance|bob@example.com", "td3|Partners|ext@other.org");
            d.Put("drives/td1/Campaign/Brief.gdoc", "brief");
            d.Put("drives/td1/logo.png", "png");
            d.Put("drives/td2/Budget.gsheet", "budget");
            d.Put("drives/td3/deal.txt", "deal");
            var cfg = d.Config();
            // User drives are skipped so the log and output only hold team drives.
            cfg.SkipTeamDrives = false;
            cfg.SkipUserDrives = true;
            return cfg;
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void ExportsTheTeamDrives(bool revertToOldTDCollect)
        {
            using (var d = new TestDomain())
            {
                var cfg = LayOutDrives(d);
                cfg.RevertToOldTDCollect = revertToOldTDCollect;

                Assert.Equal(ExitCode.OK, d.Run(cfg));

                string td = Path.Combine(d.Out, "TD");
                // Folders take the lowercased drive name, and documents get Office extensions, so
                // Brief.gdoc in Marketing becomes marketing/Campaign/Brief.docx.
                Assert.Equal("brief", File.ReadAllText(Path.Combine(td, "marketing", "Campaign", "Brief.docx")));
                Assert.Equal("budget", File.ReadAllText(Path.Combine(td, "finance", "Budget.xlsx")));
                Assert.True(File.Exists(Path.Combine(td, "_TDmapping.xml")));
                Assert.False(Directory.Exists(Path.Combine(td, "partners")));
                // The drive is expected to be exported as its second listed member, because the
                // first listed member is suspended.
                Assert.Contains("td1 : Marketing : ToBeProcessed : alice@example.com []", d.Log);
                // asking each user finds only the drives that they see
                if (revertToOldTDCollect) Assert.DoesNotContain("td3 :", d.Log);
                else Assert.Contains("td3 : Partners : NoFilterMatch :  [No member of the team drive among the users to be processed]", d.Log);
                Assert.Contains("<td>Finance</td><td>TeamDrive</td>", File.ReadAllText(Path.Combine(d.Logs, "DriveExport_report.html")));
            }
        }

        [Fact]
        public void RenamedDriveHasItsFolderRenamed()
        {
            using (var d = new TestDomain())
            {
                var cfg = LayOutDrives(d);
                Assert.Equal(ExitCode.OK, d.Run(cfg));

                // td1 is renamed to Marketing EU. The second run must leave only the new folder,
                // with the file in place, and download no media.
                d.Text("drives.txt", "td1|Marketing EU|alice@example.com", "td2|Finance|bob@example.com");
                Assert.Equal(ExitCode.OK, d.Run(cfg, out Exporter ex));

                Assert.False(Directory.Exists(Path.Combine(d.Out, "TD", "marketing")));
                Assert.True(File.Exists(Path.Combine(d.Out, "TD", "marketing eu", "Campaign", "Brief.docx")));
                Assert.Equal(0, ex.Counters.MediaDownloadOK);
            }
        }

        [Fact]
        public void DrivesPastTheLicencesQuotaAreOverQuota()
        {
            using (var d = new TestDomain())
            {
                var cfg = LayOutDrives(d);
                // td1 holds two files, which already passes a quota of one document, so the run
                // must end with OVERQUOTA_TEAMDRIVE.
                cfg.TeamDriveDocsQuota = 1;

                Assert.Equal(ExitCode.OVERQUOTA_TEAMDRIVE, d.Run(cfg));
                Assert.Contains("td1 : Marketing : OverQuota [", d.Log);
            }
        }

        [Fact]
        public void DriveListsLeaveOutTheDrivesTheyDontMatch()
        {
            using (var d = new TestDomain())
            {
                var cfg = LayOutDrives(d);
                cfg.TeamDriveListFileName = Path.Combine(d.Root, "list.txt");
                // The list file names drives by id or by name. The skip file wins, so td1 is left
                // out while Finance, listed by name, is processed.
                File.WriteAllLines(cfg.TeamDriveListFileName, new[] { "td1", "Finance" });
                cfg.SkipTeamDriveListFileName = Path.Combine(d.Root, "skip.txt");
                File.WriteAllLines(cfg.SkipTeamDriveListFileName, new[] { "td1" });

                Assert.Equal(ExitCode.OK, d.Run(cfg));
                Assert.Contains("td1 : Marketing : NoFilterMatch [In SkipTeamDriveListFileName]", d.Log);
                Assert.Contains("td2 : Finance : Processed [", d.Log);
            }
        }
    }
}
