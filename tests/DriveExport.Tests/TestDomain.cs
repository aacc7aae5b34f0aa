/*
 * Each instance creates a unique temporary root with domain, out and logs folders, and points
 * DRIVEEXPORT_STUB_DOMAIN at the domain folder. It then writes a directory of four users and a
 * group. Text and Put describe users, drives and sharing, Config aims a configuration at the root,
 * and Run exports and returns the exit code; Log, Tsv and Result read the output. Test
 * parallelisation is disabled because the environment variable is process-wide and Loggers is
 * static.
 */
using DriveExportLIB;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DriveExport.Tests
{
    // A Google Workspace domain laid out in a temporary folder for the stand-in of stubs/, and runs of the export
    // behind the licence check, built as Program builds them after it.
    public class TestDomain : IDisposable
    {
        public readonly string Root = Path.Combine(Path.GetTempPath(), "de-test-" + Guid.NewGuid().ToString("N"));
        public string Dir => Path.Combine(Root, "domain");
        public string Out => Path.Combine(Root, "out");
        public string Logs => Path.Combine(Root, "logs");

        /// <summary>
        /// One PKCS#12 file is made with openssl once per test process and shared by every
        /// configuration; -legacy selects OpenSSL's older PKCS#12 algorithms.
        /// </summary>
        private static readonly Lazy<string> _p12 = new Lazy<string>(() =>
        {
            string dir = Path.Combine(Path.GetTempPath(), "de-test-key-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            Shell("openssl", $"req -x509 -newkey rsa:2048 -nodes -subj /CN=sa -days 2 -keyout {dir}/k.pem -out {dir}/c.pem");
            Shell("openssl", $"pkcs12 -export -legacy -in {dir}/c.pem -inkey {dir}/k.pem -out {dir}/sa.p12 -passout pass:notasecret");
            return Path.Combine(dir, "sa.p12");
        });

        public TestDomain()
        {
            Directory.CreateDirectory(Dir);
            Environment.SetEnvironmentVariable("DRIVEEXPORT_STUB_DOMAIN", Dir);
            Text("directory.txt",
                "user admin@example.com / admin",
                "user alice@example.com /Sales",
                "user bob@example.com /Sales/EU",
                "user carol@example.com /Staff suspended",
                "group team@example.com bob@example.com");
        }

        /// <summary>
        /// Runs a program without a shell, discards its output and returns its exit code. Both
        /// streams are read before WaitForExit so a full pipe can't keep the child from exiting.
        /// </summary>
        public static int Shell(string cmd, string args, string workDir = null)
        {
            var p = Process.Start(new ProcessStartInfo(cmd, args) { UseShellExecute = false, RedirectStandardError = true, RedirectStandardOutput = true, WorkingDirectory = workDir ?? Environment.CurrentDirectory });
            p.StandardOutput.ReadToEnd();
            p.StandardError.ReadToEnd();
            p.WaitForExit();
            return p.ExitCode;
        }

        public void Text(string name, params string[] lines) => File.WriteAllLines(Path.Combine(Dir, name), lines);

        public string Put(string key, string content) => Put(key, System.Text.Encoding.UTF8.GetBytes(content));

        /// <summary>
        /// Writes a file under the domain folder, creating its parent folders, and returns its full
        /// path. A key such as users/&lt;email&gt;/Projects/Plan.gdoc puts Plan.gdoc in that user's
        /// Projects folder.
        /// </summary>
        public string Put(string key, byte[] content)
        {
            string fp = Path.Combine(Dir, key);
            Directory.CreateDirectory(Path.GetDirectoryName(fp));
            File.WriteAllBytes(fp, content);
            return fp;
        }

        /// <summary>
        /// Each call returns a fresh object, so changes made by one test don't carry into another.
        /// Team drives stay skipped unless a test turns them on.
        /// </summary>
        public DriveExportConfig Config() => new DriveExportConfig()
        {
            DomainName = "example.com",
            MaxUsers = -1,
            TeamDriveDocsQuota = -1,
            DomainAdminEmail = "admin@example.com",
            GoogleServiceAccountEmail = "driveexport@example.iam.gserviceaccount.com",
            GoogleServiceAccountPKCS12FileName = _p12.Value,
            OutputFolder = Out,
            LogFolder = Logs,
            OverwriteLogs = true,
            DegreeOfParallelism = 2,
            SkipTeamDrives = true
        };

        public ExitCode Run(DriveExportConfig cfg, out Exporter ex)
        {
            // Loggers is static, so it is set up again for each run and its files are closed in
            // finally even when DoJob throws. This lets a test run several exports in a row.
            Loggers.Init(cfg, true, false, null);
            Loggers.SetupLogFiles();
            try
            {
                ex = new Exporter(cfg);
                ex.Log += Loggers.WriteLog;
                ex.LogExportedItem += Loggers.WriteTSV;
                return ex.DoJob();
            }
            finally
            {
                Loggers.CloseAllFiles();
            }
        }

        public ExitCode Run(DriveExportConfig cfg) => Run(cfg, out _);

        public string Log => File.ReadAllText(Directory.GetFiles(Logs, "DriveExport_all_*.log").Single());

        // TSV records: title -> fields
        public List<string[]> Tsv => File.ReadAllLines(Path.Combine(Logs, "DriveExport.tsv")).Select(x => x.Split('\t')).ToList();

        /// <summary>
        /// Fields are looked up by position: index 3 is the title and index 8 the result, such as
        /// OK, ERROR or NOT_MANAGED. Single throws if the title appears in more or fewer than one
        /// record.
        /// </summary>
        public string Result(string title) => Tsv.Single(x => x[3] == title)[8];

        public void Dispose()
        {
            try { Directory.Delete(Root, true); } catch (Exception) { }
        }
    }
}
