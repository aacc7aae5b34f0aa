/*
 * Runs the built executable under mono to check its exit codes for a missing argument, a missing
 * configuration file and license problems. Checks that a license signed with a key other than the
 * executable's rsa_public resource is refused. Checks that a saved configuration reads back with
 * its SMTP password decrypted.
 */
using DriveExport.SharedCode;
using DriveExportLIB;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Resources;
using System.Security.Cryptography;
using Xunit;

namespace DriveExport.Tests
{
    public class ProgramTests
    {
        private static readonly string Exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DriveExport.exe");

        /// <summary>
        /// Field values written into test licenses that are signed with keys generated during the
        /// test.
        /// </summary>
        private static readonly Dictionary<string, string> MadeUpLicence = new Dictionary<string, string>
        {
            { "CODE", "X1" }, { "DOMAIN", "example.com" }, { "EXPDT", "2099-12-31" }, { "IPD", "1" }, { "MU", "10" }, { "SDC", "0" }, { "TDDQ", "-1" }
        };

        [Fact]
        public void CommandLineExitCodes()
        {
            using (var d = new TestDomain())
            {
                // The shipped config.xml is copied into the working folder so the later runs get
                // past the configuration check and reach the license check.
                string cfg = Path.Combine(d.Root, "config.xml");
                File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "config.xml"), cfg);

                Assert.Equal(10, TestDomain.Shell("mono", $"\"{Exe}\"", d.Root));
                Assert.Equal(11, TestDomain.Shell("mono", $"\"{Exe}\" missing.xml", d.Root));
                Assert.Equal(12, TestDomain.Shell("mono", $"\"{Exe}\" config.xml -silentmode", d.Root));
                Assert.Contains("cannot find a license file", File.ReadAllText(Path.Combine(d.Root, "DriveExportSilent.txt")));

                // well formed, signed with a key that isn't the shipped one
                File.WriteAllBytes(Path.Combine(d.Root, "DriveExportLic-test.lic"), new LicenseFile(new RSACryptoServiceProvider(2048).ToXmlString(true)).CreateFileBody(MadeUpLicence));
                Assert.Equal((int)ExitCode.LICENSE_FILE_SIGNATURE_KO, TestDomain.Shell("mono", $"\"{Exe}\" config.xml -silentmode", d.Root));
                Assert.Contains("License file is invalid", File.ReadAllText(Path.Combine(d.Root, "DriveExportSilent.txt")));
            }
        }

        [Fact]
        public void LicenceNotSignedByTheVendorIsRefused()
        {
            // The executable's rsa_public resource is loaded as the key to verify against.
            string shippedKey = new ResourceManager("DriveExport.Properties.Resources", Assembly.LoadFrom(Exe)).GetString("rsa_public");
            var otherKey = new RSACryptoServiceProvider(2048);
            byte[] body = new LicenseFile(otherKey.ToXmlString(true)).CreateFileBody(MadeUpLicence);

            // The body verifies with its own public key, so the null from the shipped key must
            // come from the signature and not from a malformed body.
            Assert.NotNull(new LicenseFile(otherKey.ToXmlString(false)).GetLicenseData(body));
            Assert.Null(new LicenseFile(shippedKey).GetLicenseData(body));
        }

        [Fact]
        public void ConfigIsReadBackWithTheSmtpPasswordDecrypted()
        {
            using (var d = new TestDomain())
            {
                var cfg = d.Config();
                cfg.SMTPPassword = "s3cret";
                cfg.SMTPPasswordEncrypt = true;
                // ProtectData must replace the plain password before saving, and
                // ReadConfigFromFile must restore it.
                cfg.ProtectData();
                Assert.NotEqual("s3cret", cfg.SMTPPassword);
                string fileName = Path.Combine(d.Root, "cfg.xml");
                DevUtilities.XmlSerializeToFile(cfg, typeof(DriveExportConfig), fileName);

                var read = Common.ReadConfigFromFile(fileName);

                Assert.Equal("s3cret", read.SMTPPassword);
                Assert.Equal(d.Out, read.OutputFolder);
            }
        }
    }
}
