/*
 * Builds Google API clients that act as domain accounts through a service account's PKCS#12 key,
 * and uses them to decide which users and shared drives a run will process. Clients are cached per
 * account in MyCache, so the key file is read only when a client is first built. Every request
 * goes through Execute, which counts it and runs it via Exporter.PL.Execute. The user and
 * team-drive lists contain every item found, each marked ToBeProcessed, NoFilterMatch or Excluded
 * with its reason in ErrorDetails; nothing is filtered out.
 */
using Google.Apis.Admin.Directory.directory_v1;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Drive.v3;
using Google.Apis.Drive.v3.Data;
using Google.Apis.Services;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace DriveExportLIB
{
    /// <summary>
    /// Google clients acting as an account of the domain, the domain's users and its team drives
    /// </summary>
    internal static class GoogleServices
    {
        private const string APPLICATION_NAME = "DriveExport";

        private static ServiceAccountCredential GetCredential(string account, DriveExportConfig cfg, string[] scopes)
        {
            var certificate = new X509Certificate2(cfg.GoogleServiceAccountPKCS12FileName, "notasecret", X509KeyStorageFlags.Exportable);
            // User makes the credential act on behalf of that account through domain-wide
            // delegation, with only the given scopes.
            return new ServiceAccountCredential(new ServiceAccountCredential.Initializer(cfg.GoogleServiceAccountEmail)
            {
                Scopes = scopes,
                User = account
            }.FromCertificate(certificate));
        }

        public static DriveService GetDriveService(string account, DriveExportConfig cfg)
        {
            // The cache key is the account alone, so later calls for the same account get the
            // first client whatever cfg they pass.
            return MyCache.GetOrAdd("DriveService#" + account, () => new DriveService(new BaseClientService.Initializer()
            {
                HttpClientInitializer = GetCredential(account, cfg, new[] { DriveService.Scope.DriveReadonly }),
                ApplicationName = APPLICATION_NAME
            }));
        }

        public static DirectoryService GetDirectoryService(string account, DriveExportConfig cfg)
        {
            // Requests read-only access to users and group members, which is all that user
            // filtering needs.
            return MyCache.GetOrAdd("DirectoryService#" + account, () => new DirectoryService(new BaseClientService.Initializer()
            {
                HttpClientInitializer = GetCredential(account, cfg, new[] { DirectoryService.Scope.AdminDirectoryUserReadonly, DirectoryService.Scope.AdminDirectoryGroupMemberReadonly }),
                ApplicationName = APPLICATION_NAME
            }));
        }

        // every Google call goes through the parallel limiter and is counted
        public static T Execute<T>(Counters counters, Func<T> call)
        {
            // The lambda given to Exporter.PL.Execute returns nothing, so the result is captured
            // in this local.
            T ret = default(T);
            counters.IncrementGAPICalls();
            Exporter.PL.Execute(() => { ret = call(); });
            return ret;
        }

        private static List<string> ReadListFile(string fileName)
        {
            // Trims each line and drops blank ones. Comparisons against these lists happen
            // elsewhere.
            return System.IO.File.ReadAllLines(fileName).Select(x => x.Trim()).Where(x => x.Length > 0).ToList();
        }

        // ***********************************************************************
        // Users
        // ***********************************************************************
        public static List<User> GetUserListFromDomain(string domain, DriveExportConfig cfg, Counters counters, Log log)
        {
            // Users are listed as the domain admin, 500 per page, until no page token remains.
            DirectoryService directory = GetDirectoryService(cfg.DomainAdminEmail, cfg);

            var googleUsers = new List<Google.Apis.Admin.Directory.directory_v1.Data.User>();
            string pageToken = null;
            do
            {
                var req = directory.Users.List();
                req.Domain = domain;
                req.MaxResults = 500;
                req.PageToken = pageToken;
                var page = Execute(counters, () => req.Execute());
                // UsersValue is null on an empty page, hence the check.
                if (page.UsersValue != null) googleUsers.AddRange(page.UsersValue);
                pageToken = page.NextPageToken;
            } while (pageToken != null);

            // An empty UserFilter or OrgUnitsProcessList disables that filter, because both are
            // applied only when Count > 0.
            var userFilter = cfg.UserFilter.SplitTrimToList(',');
            var orgUnitsProcess = cfg.OrgUnitsProcessList.SplitTrimToList(',');
            var orgUnitsSkip = cfg.OrgUnitsSkipList.SplitTrimToList(',');
            // A null userList means no allow-list. The skip list defaults to empty, so nothing is
            // skipped by it.
            var userList = string.IsNullOrEmpty(cfg.UserListFileName) ? null : ReadListFile(cfg.UserListFileName);
            var skipUserList = string.IsNullOrEmpty(cfg.SkipUserListFileName) ? new List<string>() : ReadListFile(cfg.SkipUserListFileName);
            // Stays null without a GroupFilter, which disables the membership check. Member emails
            // are compared case-insensitively.
            HashSet<string> groupMembers = null;
            if (!string.IsNullOrEmpty(cfg.GroupFilter))
            {
                groupMembers = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (string group in cfg.GroupFilter.SplitTrimToList(','))
                {
                    pageToken = null;
                    do
                    {
                        var req = directory.Members.List(group);
                        req.PageToken = pageToken;
                        var page = Execute(counters, () => req.Execute());
                        if (page.MembersValue != null) page.MembersValue.ToList().ForEach(x => groupMembers.Add(x.Email));
                        pageToken = page.NextPageToken;
                    } while (pageToken != null);
                }
            }

            // Example with orgUnit "/Sales": it matches "/Sales" and "/Sales/East", but not
            // "/SalesOps", since that path lacks the "/Sales/" prefix. An orgUnit of "/" matches
            // every path.
            Func<string, string, bool> inOrgUnit = (path, orgUnit) => path.Equals(orgUnit, StringComparison.OrdinalIgnoreCase) || path.StartsWith(orgUnit.TrimEnd('/') + "/", StringComparison.OrdinalIgnoreCase);
            Func<List<string>, string, bool> contains = (list, email) => list.Contains(email, StringComparer.OrdinalIgnoreCase);

            var users = new List<User>();
            // Ordering by email fixes which users come first when MaxUsers cuts the list.
            foreach (var gu in googleUsers.OrderBy(x => x.PrimaryEmail))
            {
                string email = gu.PrimaryEmail;
                string orgUnitPath = gu.OrgUnitPath ?? "/";
                string reason = null;

                // Checks stop at the first failing rule, so ErrorDetails always carries exactly
                // one reason. Reordering the checks changes which reason is reported.
                if (gu.Suspended == true && !cfg.ProcessSuspendedUsers)
                    reason = "Suspended user";
                else if (userFilter.Count > 0 && !contains(userFilter, email))
                    reason = "Not in UserFilter";
                else if (!string.IsNullOrEmpty(cfg.UserFilterRegEx) && !Regex.IsMatch(email, cfg.UserFilterRegEx, RegexOptions.IgnoreCase))
                    reason = "No match with UserFilterRegEx";
                else if (orgUnitsProcess.Count > 0 && !orgUnitsProcess.Any(x => inOrgUnit(orgUnitPath, x)))
                    reason = "OrgUnit " + orgUnitPath + " not in OrgUnitsProcessList";
                else if (orgUnitsSkip.Any(x => inOrgUnit(orgUnitPath, x)))
                    reason = "OrgUnit " + orgUnitPath + " in OrgUnitsSkipList";
                else if (groupMembers != null && !groupMembers.Contains(email))
                    reason = "Not a member of GroupFilter";
                else if (userList != null && !contains(userList, email))
                    reason = "Not in UserListFileName";
                else if (contains(skipUserList, email))
                    reason = "In SkipUserListFileName";

                users.Add(new User()
                {
                    PrimaryEmail = email,
                    Status = reason == null ? ProcessItemStatus.ToBeProcessed : ProcessItemStatus.NoFilterMatch,
                    ErrorDetails = reason
                });
            }

            // license quota (-1 = no limit)
            if (cfg.MaxUsers >= 0)
            {
                // Users that passed the filters stay ToBeProcessed up to MaxUsers, in email order.
                // Example: MaxUsers 10 with 15 passing leaves 5 Excluded. MaxUsers 0 excludes
                // every one.
                foreach (var user in users.Where(x => x.Status == ProcessItemStatus.ToBeProcessed).Skip(cfg.MaxUsers))
                {
                    user.Status = ProcessItemStatus.Excluded;
                    user.ErrorDetails = "Over the license's MaxUsers (" + cfg.MaxUsers + ")";
                }
            }

            log?.Invoke(LogLevel.INFOM, "-", "Users from the domain: " + users.Count);
            return users;
        }

        // ***********************************************************************
        // Team drives
        // ***********************************************************************
        public static List<MyTeamDrive> GetAllTeamDrives_AdminMode(List<string> userEmails, DriveExportConfig cfg, Counters counters, Log log, out string info)
        {
            DateTime start = DateTime.UtcNow;
            DriveService service = GetDriveService(cfg.DomainAdminEmail, cfg);
            var teamDrives = new List<MyTeamDrive>();

            // Admin mode sees every shared drive in the domain, including those with no member
            // among the given users.
            foreach (var drive in ListDrives(service, true, counters))
            {
                var teamDrive = new MyTeamDrive() { TeamDriveID = drive.Id, TeamDriveName = drive.Name };
                var members = new List<string>();
                string pageToken = null;
                do
                {
                    var req = service.Permissions.List(drive.Id);
                    req.SupportsAllDrives = true;
                    req.UseDomainAdminAccess = true;
                    req.Fields = "nextPageToken, permissions(emailAddress, type, role)";
                    req.PageToken = pageToken;
                    var page = Execute(counters, () => req.Execute());
                    // Only "user" permissions are counted. A drive reached only through a group or
                    // domain permission ends with no FirstUserEmail.
                    members.AddRange(page.Permissions.Where(x => x.Type == "user").Select(x => x.EmailAddress));
                    pageToken = page.NextPageToken;
                } while (pageToken != null);

                // The first member, in permission order, who is among userEmails becomes
                // FirstUserEmail.
                teamDrive.FirstUserEmail = members.FirstOrDefault(x => userEmails.Contains(x, StringComparer.OrdinalIgnoreCase));
                SetMemberStatus(teamDrive);
                teamDrives.Add(teamDrive);
            }

            ApplyTeamDriveFilters(teamDrives, cfg);
            info = "GetAllTeamDrives_AdminMode - TeamDrives=" + teamDrives.Count + " Elapsed=" + DateTime.UtcNow.Subtract(start).TotalSeconds.ToString("0.00");
            log?.Invoke(LogLevel.INFOM, "-", info);
            return teamDrives;
        }

        public static List<MyTeamDrive> GetAllTeamDriveAndUser_PARALLEL_VERSION(List<string> userEmails, DriveExportConfig cfg, Counters counters, Log log, out string info)
        {
            DateTime start = DateTime.UtcNow;
            var seenBy = new ConcurrentDictionary<string, ConcurrentBag<int>>();
            var names = new ConcurrentDictionary<string, string>();

            // Lists each user's own shared drives in parallel, at most DegreeOfParallelism at a
            // time. A user whose listing fails is logged, and the others go on.
            Parallel.For(0, userEmails.Count, new ParallelOptions() { MaxDegreeOfParallelism = cfg.DegreeOfParallelism }, i =>
            {
                try
                {
                    foreach (var drive in ListDrives(GetDriveService(userEmails[i], cfg), false, counters))
                    {
                        // Every user seeing a drive writes its name; whichever write comes last
                        // stays.
                        names[drive.Id] = drive.Name;
                        // Collects the index of each user who can see the drive.
                        seenBy.GetOrAdd(drive.Id, x => new ConcurrentBag<int>()).Add(i);
                    }
                }
                catch (Exception ex)
                {
                    log?.Invoke(LogLevel.ERROR, userEmails[i], "Cannot list the team drives of the user - " + ex.GetBaseException().Message);
                }
            });

            // Sorted by drive name. Min picks the user earliest in userEmails, so the choice does
            // not depend on thread timing. Example: a drive seen by users 7 and 2 gets
            // userEmails[2].
            var teamDrives = names.OrderBy(x => x.Value).Select(x => new MyTeamDrive()
            {
                TeamDriveID = x.Key,
                TeamDriveName = x.Value,
                FirstUserEmail = userEmails[seenBy[x.Key].Min()]
            }).ToList();
            // Every drive here has a FirstUserEmail, so all start as ToBeProcessed before the list
            // filters run.
            teamDrives.ForEach(SetMemberStatus);

            ApplyTeamDriveFilters(teamDrives, cfg);
            info = "GetAllTeamDriveAndUser_PARALLEL_VERSION - TeamDrives=" + teamDrives.Count + " Elapsed=" + DateTime.UtcNow.Subtract(start).TotalSeconds.ToString("0.00");
            log?.Invoke(LogLevel.INFOM, "-", info);
            return teamDrives;
        }

        private static List<Drive> ListDrives(DriveService service, bool useDomainAdminAccess, Counters counters)
        {
            var drives = new List<Drive>();
            string pageToken = null;
            do
            {
                var req = service.Drives.List();
                // With domain admin access, all drives in the domain are listed; without it, only
                // the drives the calling account belongs to.
                req.UseDomainAdminAccess = useDomainAdminAccess;
                req.PageSize = 100;
                req.PageToken = pageToken;
                var page = Execute(counters, () => req.Execute());
                drives.AddRange(page.Drives);
                pageToken = page.NextPageToken;
            } while (pageToken != null);
            return drives;
        }

        private static void SetMemberStatus(MyTeamDrive teamDrive)
        {
            // A drive with no member among the processed users cannot be exported as anyone, so it
            // is marked NoFilterMatch.
            teamDrive.Status = teamDrive.FirstUserEmail != null ? ProcessItemStatus.ToBeProcessed : ProcessItemStatus.NoFilterMatch;
            teamDrive.ErrorDetails = teamDrive.FirstUserEmail != null ? null : "No member of the team drive among the users to be processed";
        }

        private static void ApplyTeamDriveFilters(List<MyTeamDrive> teamDrives, DriveExportConfig cfg)
        {
            // With no TeamDriveListFileName there is no allow-list; the skip list defaults to
            // empty.
            var list = string.IsNullOrEmpty(cfg.TeamDriveListFileName) ? null : ReadListFile(cfg.TeamDriveListFileName);
            var skipList = string.IsNullOrEmpty(cfg.SkipTeamDriveListFileName) ? new List<string>() : ReadListFile(cfg.SkipTeamDriveListFileName);
            // A line matches either a drive ID, compared exactly, or a drive name, compared
            // case-insensitively.
            Func<List<string>, MyTeamDrive, bool> contains = (l, td) => l.Contains(td.TeamDriveID) || l.Contains(td.TeamDriveName, StringComparer.OrdinalIgnoreCase);

            // Only drives still ToBeProcessed are checked. A drive in both lists passes the
            // allow-list and is then skipped.
            foreach (var teamDrive in teamDrives.Where(x => x.Status == ProcessItemStatus.ToBeProcessed))
            {
                if (list != null && !contains(list, teamDrive))
                {
                    teamDrive.Status = ProcessItemStatus.NoFilterMatch;
                    teamDrive.ErrorDetails = "Not in TeamDriveListFileName";
                }
                else if (contains(skipList, teamDrive))
                {
                    teamDrive.Status = ProcessItemStatus.NoFilterMatch;
                    teamDrive.ErrorDetails = "In SkipTeamDriveListFileName";
                }
            }
        }
    }
}
