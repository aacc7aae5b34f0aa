// STAND-IN, not Google code: the Google Workspace domain that the stand-in Drive v3 and Admin Directory
// clients of this folder serve. It is read from the folder named by the environment variable
// DRIVEEXPORT_STUB_DOMAIN on every call (layout in README.md). Nothing here reaches a network.
using Google;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Auth.OAuth2.Responses;
using Google.Apis.Requests;
using Google.Apis.Services;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace Google.Apis.Stub
{
    public class StubItem
    {
        public string Key;          // path below the domain folder, with '/'
        public string Id;
        public string Name;
        public string MimeType;
        public string ParentKey;    // null for a drive's root
        public string Owner;        // null for shared drive items
        public string DriveId;      // null for My Drive items
        public string FullPath;
        public bool IsFolder;
        public bool IsNative;
    }

    public class StubUser
    {
        public string Email;
        public string OrgUnit = "/";
        public bool Suspended;
        public bool Admin;
    }

    public class StubDrive
    {
        public string Id;
        public string Name;
        public List<string> Members;
    }

    public static class StubDomain
    {
        public const string EnvVar = "DRIVEEXPORT_STUB_DOMAIN";
        public const long ExportSizeLimit = 10 * 1024 * 1024;

        // Google-native types, stored as files with these extensions, and the formats each exports to
        public static readonly Dictionary<string, string> NativeTypes = new Dictionary<string, string>
        {
            { ".gdoc", "application/vnd.google-apps.document" },
            { ".gsheet", "application/vnd.google-apps.spreadsheet" },
            { ".gslides", "application/vnd.google-apps.presentation" },
            { ".gdraw", "application/vnd.google-apps.drawing" },
            { ".gscript", "application/vnd.google-apps.script" },
            { ".gform", "application/vnd.google-apps.form" },
            { ".gsite", "application/vnd.google-apps.site" },
        };
        /// <summary>
        /// Only these five native types have formats, so forms and sites get no ExportLinks and
        /// fail CanExport; the lists are also narrower than the real service's, which offers HTML
        /// among others.
        /// </summary>
        static readonly Dictionary<string, string[]> ExportFormats = new Dictionary<string, string[]>
        {
            { "application/vnd.google-apps.document", new[] { "application/vnd.openxmlformats-officedocument.wordprocessingml.document", "application/vnd.oasis.opendocument.text", "application/pdf", "text/plain", "application/rtf" } },
            { "application/vnd.google-apps.spreadsheet", new[] { "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet", "application/x-vnd.oasis.opendocument.spreadsheet", "application/pdf", "text/csv" } },
            { "application/vnd.google-apps.presentation", new[] { "application/vnd.openxmlformats-officedocument.presentationml.presentation", "application/pdf", "text/plain" } },
            { "application/vnd.google-apps.drawing", new[] { "image/png", "image/jpeg", "image/svg+xml", "application/pdf" } },
            { "application/vnd.google-apps.script", new[] { "application/vnd.google-apps.script+json" } },
        };

        public static string Root
        {
            get
            {
                string root = Environment.GetEnvironmentVariable(EnvVar);
                if (string.IsNullOrEmpty(root) || !Directory.Exists(root))
                    throw new InvalidOperationException($"The Google stand-in needs the environment variable {EnvVar} naming the domain folder");
                return root;
            }
        }

        // lines of a text file of the domain folder, without blanks and # comments
        public static List<string> Lines(string fileName)
        {
            string fp = Path.Combine(Root, fileName);
            if (!File.Exists(fp)) return new List<string>();
            return File.ReadAllLines(fp).Select(x => x.Trim()).Where(x => x.Length > 0 && !x.StartsWith("#")).ToList();
        }

        // directory.txt: "user EMAIL [/org/unit] [suspended] [admin]" and "group EMAIL MEMBER ..."
        public static List<StubUser> Users()
        {
            return Lines("directory.txt").Select(x => x.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries))
                .Where(x => x[0] == "user")
                .Select(x => new StubUser
                {
                    Email = x[1].ToLowerInvariant(),
                    OrgUnit = x.Skip(2).FirstOrDefault(w => w.StartsWith("/")) ?? "/",
                    Suspended = x.Contains("suspended"),
                    Admin = x.Contains("admin")
                }).ToList();
        }

        public static Dictionary<string, List<string>> Groups()
        {
            return Lines("directory.txt").Select(x => x.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries))
                .Where(x => x[0] == "group")
                .ToDictionary(x => x[1].ToLowerInvariant(), x => x.Skip(2).Select(m => m.ToLowerInvariant()).ToList());
        }

        // drives.txt: "ID|Name|member member ..."; the drive's content is in drives/ID
        public static List<StubDrive> Drives()
        {
            return Lines("drives.txt").Select(x => x.Split('|'))
                .Select(x => new StubDrive
                {
                    Id = x[0].Trim(),
                    Name = x[1].Trim(),
                    Members = x.Length > 2 ? x[2].Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries).Select(m => m.ToLowerInvariant()).ToList() : new List<string>()
                }).ToList();
        }

        /// <summary>
        /// Ids are taken from a SHA-1 of the item key, so renaming or moving a file or folder gives
        /// it and everything under it new ids, unlike the real service, whose ids stay the same.
        /// </summary>
        public static string IdOf(string key)
        {
            using (var sha = SHA1.Create())
                return "g" + BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(key))).Replace("-", "").Substring(0, 24).ToLowerInvariant();
        }

        public static string UserRootKey(string email) => "users/" + email;

        // every item of the domain: the content of users/EMAIL and drives/ID, roots left out
        public static List<StubItem> Items()
        {
            var items = new List<StubItem>();
            string usersDir = Path.Combine(Root, "users");
            if (Directory.Exists(usersDir))
                foreach (var dir in Directory.GetDirectories(usersDir))
                    Walk(items, dir, UserRootKey(Path.GetFileName(dir).ToLowerInvariant()), Path.GetFileName(dir).ToLowerInvariant(), null);
            foreach (var drive in Drives())
            {
                string dir = Path.Combine(Root, "drives", drive.Id);
                if (Directory.Exists(dir)) Walk(items, dir, "drives/" + drive.Id, null, drive.Id);
            }
            return items;
        }

        static void Walk(List<StubItem> items, string dir, string parentKey, string owner, string driveId)
        {
            foreach (var entry in Directory.GetFileSystemEntries(dir).OrderBy(x => x, StringComparer.Ordinal))
            {
                string name = Path.GetFileName(entry);
                var item = new StubItem { Key = parentKey + "/" + name, ParentKey = parentKey, DriveId = driveId, FullPath = entry, Name = name };
                item.Id = IdOf(item.Key);
                // owners.txt: "KEY|ACCOUNT" makes ACCOUNT the owner of an item placed in another's folder
                item.Owner = driveId != null ? null : Lines("owners.txt").Select(x => x.Split('|')).Where(x => x.Length == 2 && x[0].Trim().Equals(item.Key, StringComparison.OrdinalIgnoreCase)).Select(x => x[1].Trim().ToLowerInvariant()).FirstOrDefault() ?? owner;
                item.IsFolder = Directory.Exists(entry);
                string ext = Path.GetExtension(name).ToLowerInvariant();
                if (item.IsFolder)
                    item.MimeType = "application/vnd.google-apps.folder";
                else if (NativeTypes.ContainsKey(ext))
                {
                    item.IsNative = true;
                    item.MimeType = NativeTypes[ext];
                    item.Name = Path.GetFileNameWithoutExtension(name);
                }
                else
                    item.MimeType = ext == ".txt" ? "text/plain" : ext == ".pdf" ? "application/pdf" : "application/octet-stream";
                items.Add(item);
                if (item.IsFolder) Walk(items, entry, item.Key, item.Owner, driveId);
            }
        }

        public static string RootIdOf(StubItem item) => item.DriveId ?? IdOf(UserRootKey(item.Owner));

        public static string ParentIdOf(StubItem item)
        {
            if (item.DriveId != null && item.ParentKey == "drives/" + item.DriveId) return item.DriveId;
            return IdOf(item.ParentKey);
        }

        // shared.txt: "KEY|ACCOUNT" gives ACCOUNT sight of the item KEY and of what it holds
        public static bool CanSee(string account, StubItem item)
        {
            if (item.Owner == account) return true;
            if (item.DriveId != null) return Drives().Any(d => d.Id == item.DriveId && d.Members.Contains(account));
            return Lines("shared.txt").Select(x => x.Split('|')).Any(x => x.Length == 2 && x[1].Trim().ToLowerInvariant() == account
                && (item.Key.Equals(x[0].Trim(), StringComparison.OrdinalIgnoreCase) || item.Key.StartsWith(x[0].Trim() + "/", StringComparison.OrdinalIgnoreCase)));
        }

        public static bool IsListed(string fileName, StubItem item) => Lines(fileName).Any(x => x.Equals(item.Key, StringComparison.OrdinalIgnoreCase));

        public static Drive.v3.Data.File ToFile(StubItem item, string account, List<StubItem> items)
        {
            var fi = new FileInfo(item.FullPath);
            var f = new Drive.v3.Data.File
            {
                Id = item.Id,
                Name = item.Name,
                MimeType = item.MimeType,
                DriveId = item.DriveId,
                Trashed = IsListed("trash.txt", item),
                ModifiedTime = (item.IsFolder ? new DirectoryInfo(item.FullPath).LastWriteTimeUtc : fi.LastWriteTimeUtc).ToLocalTime(),
                OwnedByMe = item.Owner == account,
                Owners = item.Owner == null ? null : new List<Drive.v3.Data.User> { new Drive.v3.Data.User { EmailAddress = item.Owner } },
            };
            var parent = items.FirstOrDefault(x => x.Key == item.ParentKey);
            if (parent == null || CanSee(account, parent)) f.Parents = new List<string> { ParentIdOf(item) };
            if (!item.IsFolder && !item.IsNative)
            {
                f.Size = fi.Length;
                using (var md5 = MD5.Create())
                using (var s = File.OpenRead(item.FullPath))
                    f.Md5Checksum = BitConverter.ToString(md5.ComputeHash(s)).Replace("-", "").ToLowerInvariant();
            }
            if (item.IsNative && ExportFormats.ContainsKey(item.MimeType))
                f.ExportLinks = ExportFormats[item.MimeType].ToDictionary(x => x, x => ExportLink(item.Id, x));
            return f;
        }

        public static string ExportLink(string id, string mimeType) => $"https://www.googleapis.com/drive/v3/files/{id}/export?mimeType={Uri.EscapeDataString(mimeType)}";

        public static bool CanExport(StubItem item, string mimeType) => ExportFormats.ContainsKey(item.MimeType) && ExportFormats[item.MimeType].Contains(mimeType);

        public static GoogleApiException Error(HttpStatusCode code, string reason, string message)
        {
            return new GoogleApiException("drive", message)
            {
                HttpStatusCode = code,
                Error = new RequestError { Code = (int)code, Message = message, Errors = new List<SingleError> { new SingleError { Reason = reason, Message = message, Domain = "global" } } }
            };
        }

        public static StubItem Find(string account, string id, List<StubItem> items)
        {
            var item = items.FirstOrDefault(x => x.Id == id);
            if (item == null || !CanSee(account, item))
                throw Error(HttpStatusCode.NotFound, "notFound", "File not found: " + id + ".");
            return item;
        }

        // the account that the service acts as: the user that the service account impersonates
        public static string Account(BaseClientService.Initializer initializer)
        {
            // Only a ServiceAccountCredential with an impersonated User yields an account; any
            // other credential gives null, which CheckAccount then rejects on every request,
            // whereas the real clients also work with user credentials.
            var user = (initializer.HttpClientInitializer as ServiceAccountCredential)?.User?.ToLowerInvariant();
            return user;
        }

        public static StubUser CheckAccount(string account)
        {
            var user = Users().FirstOrDefault(x => x.Email == account);
            if (user == null)
                throw new TokenResponseException(new TokenErrorResponse { Error = "invalid_grant", ErrorDescription = "Invalid email or User ID" }, HttpStatusCode.BadRequest);
            return user;
        }

        // the page of a sorted list that PageToken names, and the token of the next one
        public static List<T> Page<T>(List<T> all, string pageToken, int? pageSize, int defaultSize, out string nextPageToken)
        {
            // Tokens are decimal offsets, so with the default size of 100 the second page's token
            // is "100"; a token not made here makes int.Parse throw FormatException instead of the
            // real service's 400 error.
            int start = string.IsNullOrEmpty(pageToken) ? 0 : int.Parse(pageToken);
            int size = pageSize.GetValueOrDefault(defaultSize);
            nextPageToken = start + size < all.Count ? (start + size).ToString() : null;
            return all.Skip(start).Take(size).ToList();
        }
    }
}
