/*
 * Checks that each user filter setting leaves the expected users to be processed, and that users
 * past MaxUsers are excluded with OVERQUOTA_USER.
 */
using DriveExportLIB;
using System.IO;
using System.Linq;
using Xunit;

namespace DriveExport.Tests
{
    public class UserListTests
    {
        /// <summary>
        /// The four users the test domain defines; each must appear in the log as ToBeProcessed or
        /// NoFilterMatch.
        /// </summary>
        private static readonly string[] Users = { "admin", "alice", "bob", "carol" };

        // a setting (a file's content where the value starts with "file:") and the users it leaves to be processed
        [Theory]
        [InlineData("UserFilter", "alice@example.com, bob@example.com", "alice bob")]
        [InlineData("UserFilterRegEx", "^a", "admin alice")]
        [InlineData("OrgUnitsProcessList", "/Sales", "alice bob")]
        [InlineData("OrgUnitsSkipList", "/Staff,/Sales/EU", "admin alice")]
        [InlineData("GroupFilter", "team@example.com", "bob")]
        [InlineData("UserListFileName", "file:alice@example.com", "alice")]
        [InlineData("SkipUserListFileName", "file:alice@example.com", "admin bob")]
        [InlineData("ProcessSuspendedUsers", true, "admin alice bob carol")]
        public void FiltersLeaveOutTheUsersTheyDontMatch(string setting, object value, string expected)
        {
            using (var d = new TestDomain())
            {
                var cfg = d.Config();
                cfg.SkipUserDrives = true;
                // For a list file setting, the text after "file:" is written to list.txt and the
                // setting gets that file's path.
                if (value is string s && s.StartsWith("file:"))
                {
                    value = Path.Combine(d.Root, "list.txt");
                    File.WriteAllText((string)value, s.Substring(5) + "\n");
                }
                // SetValue throws if the property name is wrong or the value's type doesn't fit
                // the property, such as a string for a bool.
                typeof(DriveExportConfig).GetProperty(setting).SetValue(cfg, value);

                Assert.Equal(ExitCode.OK, d.Run(cfg));

                string log = d.Log;
                foreach (string user in Users)
                {
                    string status = expected.Split(' ').Contains(user) ? "ToBeProcessed" : "NoFilterMatch";
                    Assert.Contains($"{user}@example.com : {status} [", log);
                }
            }
        }

        [Fact]
        public void UsersPastTheLicencesMaxUsersAreOverQuota()
        {
            using (var d = new TestDomain())
            {
                var cfg = d.Config();
                cfg.MaxUsers = 2;
                cfg.SkipUserDrives = true;

                // The test expects the first two users in the directory to be kept and the third
                // to be excluded.
                Assert.Equal(ExitCode.OVERQUOTA_USER, d.Run(cfg));
                Assert.Contains("bob@example.com : Excluded [Over the license's MaxUsers (2)]", d.Log);
                Assert.Contains("alice@example.com : ToBeProcessed [", d.Log);
            }
        }
    }
}
