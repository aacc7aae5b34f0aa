/*
 * Tests the export of users' drives against a laid-out domain. The cases cover document naming,
 * duplicate titles, unmanaged forms, shared and external items, a second run that skips unchanged
 * files and recycles deleted ones, abuse-flagged files, orphans, and a user whose output folder
 * can't be created.
 */
using DriveExportLIB;
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Xunit;

namespace DriveExport.Tests
{
    public class UserExportTests
    {
        /// <summary>
        /// Hex MD5 of a byte array, used to compare file contents.
        /// </summary>
        private static string Md5(byte[] b) => BitConverter.ToString(MD5.Create().ComputeHash(b));

        /// <summary>
        /// The first user gets two documents whose names differ only in extension case, a form and
        /// a nested binary file. A second user's folder and a folder of a user outside the domain
        /// are both shared with the first user.
        /// </summary>
        private static void LayOutDrives(TestDomain d)
        {
            d.Put("users/alice@example.com/Projects/Plan.gdoc", "plan");
            d.Put("users/alice@example.com/Projects/Report.gdoc", "report one");
            d.Put("users/alice@example.com/Projects/Report.GDOC", "report two");
            d.Put("users/alice@example.com/Projects/Survey.gform", "form");
            d.Put("users/alice@example.com/Projects/Deep/data.bin", new byte[] { 1, 2, 3, 4, 5 });
            d.Put("users/bob@example.com/Team/bob.txt", "bob's");
            d.Put("users/ext@other.org/Ext/ext.txt", "external");
            d.Text("shared.txt", "users/ext@other.org/Ext|alice@example.com", "users/bob@example.com/Team|alice@example.com");
        }

        [Fact]
        public void ExportsTheUsersDrives()
        {
            using (var d = new TestDomain())
            {
                LayOutDrives(d);
                var cfg = d.Config();
                // The prefix goes before the export extension, so Plan.gdoc becomes Plan_g.docx.
                // ManageExternalItems lets the outside user's shared folder be exported.
                cfg.CustomExtensionPrefixForDocuments = "_g";
                cfg.ManageExternalItems = true;

                Assert.Equal(ExitCode.OK, d.Run(cfg));

                string alice = Path.Combine(d.Out, "alice@example.com");
                Assert.Equal("plan", File.ReadAllText(Path.Combine(alice, "Projects", "Plan_g.docx")));
                Assert.Equal(Md5(new byte[] { 1, 2, 3, 4, 5 }), Md5(File.ReadAllBytes(Path.Combine(alice, "Projects", "Deep", "data.bin"))));
                // The two Report documents clash once exported, so one gets .1 before the
                // extension. Which one gets it isn't fixed, hence the sorted comparison.
                var reports = new[] { "Report_g.docx", "Report_g.1.docx" }.Select(x => File.ReadAllText(Path.Combine(alice, "Projects", x))).OrderBy(x => x);
                Assert.Equal(new[] { "report one", "report two" }, reports);
                Assert.Equal("NOT_MANAGED", d.Result("Survey"));
                // The outside folder has no parent in the export, so it lands under _orphans.
                Assert.Equal("external", File.ReadAllText(Path.Combine(alice, "_orphans", "Ext", "ext.txt")));
                Assert.Equal("1", d.Tsv.Single(x => x[3] == "ext.txt")[11]);
                Assert.Equal("bob's", File.ReadAllText(Path.Combine(d.Out, "bob@example.com", "Team", "bob.txt")));
                // The folder shared by the second user is exported only once, under its owner.
                Assert.Single(d.Tsv, x => x[3] == "bob.txt");
                Assert.False(Directory.Exists(Path.Combine(d.Out, "carol@example.com")));

                string report = File.ReadAllText(Path.Combine(d.Logs, "DriveExport_report.html"));
                Assert.Contains("<td>alice@example.com</td><td>User</td>", report);
                // The figures fit the first user's drive: six documents (Plan, both Reports,
                // Survey, data.bin, ext.txt) in three folders (Projects, Deep, Ext), five
                // downloaded and the form not managed.
                Assert.Contains("<td>Processed</td><td>6</td><td>3</td><td>5</td><td>1</td><td>0</td><td>0</td>", report);
                Assert.Contains("carol@example.com : NoFilterMatch [Suspended user]", d.Log);
            }
        }

        [Fact]
        public void SecondRunSkipsAndRecyclesWhatWasDeletedInTheDomain()
        {
            using (var d = new TestDomain())
            {
                LayOutDrives(d);
                var cfg = d.Config();
                Assert.Equal(ExitCode.OK, d.Run(cfg));

                // The Deep folder is deleted from the domain and DeleteExtraFiles is set to 1. The
                // second run must then move data.bin from the output into _recycle, skip the other
                // documents as unchanged and download no media.
                Directory.Delete(Path.Combine(d.Dir, "users/alice@example.com/Projects/Deep"), true);
                cfg.DeleteExtraFiles = 1;
                Assert.Equal(ExitCode.OK, d.Run(cfg, out Exporter ex));

                Assert.Equal(0, ex.Counters.MediaDownloadOK);
                Assert.Equal(ex.Counters.DocProcessed - 1, ex.Counters.MediaSkipped);
                Assert.Equal(1, ex.Counters.DeletedExtraFiles);
                Assert.False(Directory.Exists(Path.Combine(d.Out, "alice@example.com", "Projects", "Deep")));
                Assert.Single(Directory.GetFiles(Path.Combine(d.Out, "_recycle"), "data.bin", SearchOption.AllDirectories));
                Assert.True(File.Exists(Path.Combine(d.Out, "alice@example.com", "Projects", "Plan.docx")));
            }
        }

        [Fact]
        public void AbusiveFileIsAnErrorUnlessAcknowledged()
        {
            using (var d = new TestDomain())
            {
                // A file listed in abuse.txt is flagged, and it fails until GoogleAcknowledgeAbuse
                // is set to the confirm value.
                d.Put("users/bob@example.com/malware.exe", "bad");
                d.Text("abuse.txt", "users/bob@example.com/malware.exe");
                var cfg = d.Config();
                Assert.Equal(ExitCode.DOCUMENT_ERROR_PRESENT, d.Run(cfg));
                Assert.Equal("ERROR", d.Result("malware.exe"));

                cfg.GoogleAcknowledgeAbuse = DriveExportConfig.GoogleAcknowledgeAbuseConfirm;
                Assert.Equal(ExitCode.OK, d.Run(cfg));
                Assert.Equal("bad", File.ReadAllText(Path.Combine(d.Out, "bob@example.com", "malware.exe")));
            }
        }

        [Fact]
        public void OrphansAreSkippedOrPlacedUnderTheirFetchedParents()
        {
            using (var d = new TestDomain())
            {
                // mine.txt sits in the second user's shared folder but is owned by the first user,
                // who is the only user processed.
                d.Put("users/bob@example.com/Team/bob.txt", "bob's");
                d.Put("users/bob@example.com/Team/mine.txt", "alice's");
                d.Text("owners.txt", "users/bob@example.com/Team/mine.txt|alice@example.com");
                d.Text("shared.txt", "users/bob@example.com/Team|alice@example.com");
                var cfg = d.Config();
                cfg.UserFilter = "alice@example.com";
                string alice = Path.Combine(d.Out, "alice@example.com");

                // With ProcessMyFoldersOnly nothing is exported. Without it, the owned file goes
                // straight under _orphans, and RebuildMissingFolders recreates its Team parent
                // there.
                cfg.ProcessMyFoldersOnly = true;
                d.Run(cfg);
                Assert.Empty(Directory.GetFiles(alice, "*.txt", SearchOption.AllDirectories));

                cfg.ProcessMyFoldersOnly = false;
                d.Run(cfg);
                Assert.True(File.Exists(Path.Combine(alice, "_orphans", "mine.txt")));

                cfg.RebuildMissingFolders = true;
                d.Run(cfg);
                Assert.True(File.Exists(Path.Combine(alice, "_orphans", "Team", "mine.txt")));
            }
        }

        [Fact]
        public void UserWhoseExportFailsIsAUserError()
        {
            using (var d = new TestDomain())
            {
                // A file named bob takes the folder name that RemoveDomainFromFolderName gives the
                // second user. That export must fail with Exception_Generic while the other users
                // still export.
                Directory.CreateDirectory(d.Out);
                File.WriteAllText(Path.Combine(d.Out, "bob"), "in the way");
                var cfg = d.Config();
                cfg.RemoveDomainFromFolderName = true;

                Assert.Equal(ExitCode.USER_ERROR_PRESENT, d.Run(cfg));
                Assert.Matches("bob@example.com : Exception_Generic \\[.+\\]", d.Log);
                Assert.True(Directory.Exists(Path.Combine(d.Out, "alice")));
            }
        }
    }
}
