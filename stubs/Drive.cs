// STAND-IN, not Google code: the members of the Google.Apis.Drive.v3 client that DriveExport calls,
// served in-process from the domain folder of StubDomain (see README.md). Own code, written from its callers.
using Google.Apis.Download;
using Google.Apis.Http;
using Google.Apis.Services;
using Google.Apis.Stub;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace Google.Apis.Drive.v3.Data
{
    public class User
    {
        public string EmailAddress { get; set; }
    }

    public class File
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string MimeType { get; set; }
        public IList<string> Parents { get; set; }
        public DateTime? ModifiedTime { get; set; }
        public long? Size { get; set; }
        public string Md5Checksum { get; set; }
        public bool? OwnedByMe { get; set; }
        public IList<User> Owners { get; set; }
        public IDictionary<string, string> ExportLinks { get; set; }
        public bool? Trashed { get; set; }
        public string DriveId { get; set; }
    }

    public class FileList
    {
        public IList<File> Files { get; set; }
        public string NextPageToken { get; set; }
    }

    public class Drive
    {
        public string Id { get; set; }
        public string Name { get; set; }
    }

    public class DriveList
    {
        public IList<Drive> Drives { get; set; }
        public string NextPageToken { get; set; }
    }

    public class Permission
    {
        public string EmailAddress { get; set; }
        public string Role { get; set; }
        public string Type { get; set; }
    }

    public class PermissionList
    {
        public IList<Permission> Permissions { get; set; }
        public string NextPageToken { get; set; }
    }
}

namespace Google.Apis.Stub
{
    public abstract class StubRequest<T>
    {
        protected readonly string Account;
        protected StubRequest(string account) { Account = account; }

        public string Fields { get; set; }

        public T Execute()
        {
            StubDomain.CheckAccount(Account);
            return Run();
        }

        public Task<T> ExecuteAsync() => Task.Run(() => Execute());

        protected abstract T Run();

        // writes what produce() gives into stream, reporting failures as the media downloader does
        protected Task<IDownloadProgress> Download(Stream stream, Func<byte[]> produce, CancellationToken token)
        {
            return Task.Run<IDownloadProgress>(() =>
            {
                try
                {
                    StubDomain.CheckAccount(Account);
                    token.ThrowIfCancellationRequested();
                    byte[] bytes = produce();
                    stream.Write(bytes, 0, bytes.Length);
                    return new StubDownloadProgress { Status = DownloadStatus.Completed, BytesDownloaded = bytes.Length };
                }
                catch (Exception ex)
                {
                    return new StubDownloadProgress { Status = DownloadStatus.Failed, Exception = ex };
                }
            });
        }

        // the named fields of a file ("id, name, owners(emailAddress)"), as the service returns only those
        protected static Drive.v3.Data.File Select(Drive.v3.Data.File f, string fields)
        {
            var n = TopLevelNames(string.IsNullOrEmpty(fields) ? "id,name,mimeType" : fields);
            if (n.Contains("*")) return f;
            return new Drive.v3.Data.File
            {
                Id = n.Contains("id") ? f.Id : null,
                Name = n.Contains("name") ? f.Name : null,
                MimeType = n.Contains("mimeType") ? f.MimeType : null,
                Parents = n.Contains("parents") ? f.Parents : null,
                ModifiedTime = n.Contains("modifiedTime") ? f.ModifiedTime : null,
                Size = n.Contains("size") ? f.Size : null,
                Md5Checksum = n.Contains("md5Checksum") ? f.Md5Checksum : null,
                OwnedByMe = n.Contains("ownedByMe") ? f.OwnedByMe : null,
                Owners = n.Contains("owners") ? f.Owners : null,
                ExportLinks = n.Contains("exportLinks") ? f.ExportLinks : null,
                Trashed = n.Contains("trashed") ? f.Trashed : null,
                DriveId = n.Contains("driveId") ? f.DriveId : null,
            };
        }

        // "a, b(c, d), e" -> a, b, e; and the inner list of "files(...)"
        protected static HashSet<string> TopLevelNames(string fields)
        {
            var names = new HashSet<string>();
            int depth = 0;
            string cur = "";
            foreach (char c in fields + ",")
            {
                if (c == '(') depth++;
                if (c == ')') depth--;
                if (c == ',' && depth == 0) { names.Add(cur.Split('(')[0].Trim()); cur = ""; }
                else cur += c;
            }
            return names;
        }

        protected static string Inner(string fields, string name)
        {
            int i = fields.IndexOf(name + "(");
            if (i < 0) return null;
            int start = i + name.Length + 1, depth = 1, j = start;
            for (; j < fields.Length && depth > 0; j++) depth += fields[j] == '(' ? 1 : fields[j] == ')' ? -1 : 0;
            return fields.Substring(start, j - start - 1);
        }
    }

    public class StubDownloadProgress : IDownloadProgress
    {
        public DownloadStatus Status { get; set; }
        public long BytesDownloaded { get; set; }
        public Exception Exception { get; set; }
    }

    // the services' HttpClient: no token server, the export links served for the impersonated account
    public class StubHttpClientFactory : HttpClientFactory
    {
        private readonly string _account;
        public StubHttpClientFactory(string account) { _account = account; }

        public static BaseClientService.Initializer Wrap(BaseClientService.Initializer initializer)
        {
            // The HttpClientInitializer, and with it the credential, is dropped, so no token is
            // fetched or attached, unlike the real client; the account is read once from the
            // credential's impersonated user.
            return new BaseClientService.Initializer { ApplicationName = initializer.ApplicationName, HttpClientFactory = new StubHttpClientFactory(StubDomain.Account(initializer)) };
        }

        protected override HttpMessageHandler CreateHandler(CreateHttpClientArgs args) => new Handler(_account);

        class Handler : HttpMessageHandler
        {
            private readonly string _account;
            public Handler(string account) { _account = account; }

            protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            {
                return Task.Run(() =>
                {
                    try
                    {
                        StubDomain.CheckAccount(_account);
                        var segments = request.RequestUri.AbsolutePath.Trim('/').Split('/');
                        var query = request.RequestUri.Query.TrimStart('?').Split('&').Select(x => x.Split('=')).ToDictionary(x => x[0], x => Uri.UnescapeDataString(x.Length > 1 ? x[1] : ""));
                        if (segments.Length != 5 || segments[4] != "export" || !query.ContainsKey("mimeType"))
                            return new HttpResponseMessage(HttpStatusCode.NotFound);
                        var item = StubDomain.Find(_account, segments[3], StubDomain.Items());
                        if (!StubDomain.CanExport(item, query["mimeType"]))
                            return new HttpResponseMessage(HttpStatusCode.BadRequest);
                        // The stored file's bytes are returned unconverted for any allowed format,
                        // and no export size limit is checked on this path.
                        return new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(System.IO.File.ReadAllBytes(item.FullPath)) };
                    }
                    catch (GoogleApiException ex)
                    {
                        return new HttpResponseMessage(ex.HttpStatusCode) { ReasonPhrase = ex.Error.Message };
                    }
                    catch (Exception)
                    {
                        return new HttpResponseMessage(HttpStatusCode.Unauthorized);
                    }
                });
            }
        }
    }
}

namespace Google.Apis.Drive.v3
{
    using Google.Apis.Drive.v3.Data;

    public class DriveService : BaseClientService
    {
        public static class Scope
        {
            public const string DriveReadonly = "https://www.googleapis.com/auth/drive.readonly";
        }

        internal string Account { get; }

        public DriveService(Initializer initializer) : base(StubHttpClientFactory.Wrap(initializer))
        {
            Account = StubDomain.Account(initializer);
            Files = new FilesResource(this);
            Drives = new DrivesResource(this);
            Permissions = new PermissionsResource(this);
        }

        public FilesResource Files { get; }
        public DrivesResource Drives { get; }
        public PermissionsResource Permissions { get; }

        public override string Name => "drive";
        public override string BaseUri => "https://www.googleapis.com/drive/v3/";
        public override string BasePath => "drive/v3/";
        public override IList<string> Features => new string[0];
    }

    public class FilesResource
    {
        private readonly DriveService _service;
        public FilesResource(DriveService service) { _service = service; }

        public GetRequest Get(string fileId) => new GetRequest(_service.Account, fileId);
        public ExportRequest Export(string fileId, string mimeType) => new ExportRequest(_service.Account, fileId, mimeType);
        public ListRequest List() => new ListRequest(_service.Account);

        public class GetRequest : StubRequest<File>
        {
            private readonly string _fileId;
            public GetRequest(string account, string fileId) : base(account) { _fileId = fileId; }

            public bool? AcknowledgeAbuse { get; set; }
            public bool? SupportsAllDrives { get; set; }

            protected override File Run()
            {
                if (_fileId == "root")
                    return Select(new File { Id = StubDomain.IdOf(StubDomain.UserRootKey(Account)), Name = "My Drive", MimeType = "application/vnd.google-apps.folder", OwnedByMe = true }, Fields);
                var items = StubDomain.Items();
                return Select(StubDomain.ToFile(StubDomain.Find(Account, _fileId, items), Account, items), Fields);
            }

            public Task<IDownloadProgress> DownloadAsync(Stream stream, CancellationToken cancellationToken)
            {
                return Download(stream, () =>
                {
                    var item = StubDomain.Find(Account, _fileId, StubDomain.Items());
                    if (item.IsFolder || item.IsNative)
                        throw StubDomain.Error(HttpStatusCode.Forbidden, "fileNotDownloadable", "Only files with binary content can be downloaded. Use Export with Docs Editors files.");
                    if (AcknowledgeAbuse != true && StubDomain.IsListed("abuse.txt", item))
                        throw StubDomain.Error(HttpStatusCode.Forbidden, "cannotDownloadAbusiveFile", "This file has been identified as malware or spam and cannot be downloaded.");
                    return System.IO.File.ReadAllBytes(item.FullPath);
                }, cancellationToken);
            }
        }

        public class ExportRequest : StubRequest<File>
        {
            private readonly string _fileId, _mimeType;
            public ExportRequest(string account, string fileId, string mimeType) : base(account) { _fileId = fileId; _mimeType = mimeType; }

            /// <summary>
            /// Execute always throws here, whereas the client's Execute sends the export request;
            /// only DownloadAsync serves the content.
            /// </summary>
            protected override File Run() => throw new NotSupportedException("Export is downloaded with DownloadAsync");

            public Task<IDownloadProgress> DownloadAsync(Stream stream, CancellationToken cancellationToken)
            {
                return Download(stream, () =>
                {
                    var item = StubDomain.Find(Account, _fileId, StubDomain.Items());
                    if (!item.IsNative)
                        throw StubDomain.Error(HttpStatusCode.Forbidden, "fileNotExportable", "Export only supports Docs Editors files.");
                    if (!StubDomain.CanExport(item, _mimeType))
                        throw StubDomain.Error(HttpStatusCode.BadRequest, "badRequest", "The requested conversion is not supported.");
                    if (new FileInfo(item.FullPath).Length > StubDomain.ExportSizeLimit)
                        throw StubDomain.Error(HttpStatusCode.Forbidden, "exportSizeLimitExceeded", "This file is too large to be exported.");
                    // The size limit is measured on the stored file, and its bytes come back as
                    // they are, whatever format was asked for, while the real service converts the
                    // document to that format.
                    return System.IO.File.ReadAllBytes(item.FullPath);
                }, cancellationToken);
            }
        }

        public class ListRequest : StubRequest<FileList>
        {
            public ListRequest(string account) : base(account) { }

            public string Q { get; set; }
            public int? PageSize { get; set; }
            public string PageToken { get; set; }
            public string Corpora { get; set; }
            public string DriveId { get; set; }
            public bool? IncludeItemsFromAllDrives { get; set; }
            public bool? SupportsAllDrives { get; set; }

            protected override FileList Run()
            {
                bool onlyNotTrashed = false;
                // Only terms equal to trashed=false once spaces are removed are understood, so
                // "trashed = false" passes; any other query the real query language allows, such
                // as a name filter, gives 400 here.
                foreach (var term in (Q ?? "").Split(new[] { " and " }, StringSplitOptions.RemoveEmptyEntries).Select(x => x.Replace(" ", "")))
                {
                    if (term == "trashed=false") onlyNotTrashed = true;
                    else throw StubDomain.Error(HttpStatusCode.BadRequest, "invalid", "Invalid Value");
                }
                var items = StubDomain.Items();
                IEnumerable<StubItem> found;
                if ((Corpora ?? "user") == "user" && DriveId == null)
                    found = items.Where(x => x.DriveId == null && StubDomain.CanSee(Account, x));
                else if (Corpora == "drive" && DriveId != null && IncludeItemsFromAllDrives == true && SupportsAllDrives == true)
                {
                    if (!StubDomain.Drives().Any(d => d.Id == DriveId && d.Members.Contains(Account)))
                        throw StubDomain.Error(HttpStatusCode.NotFound, "notFound", "Shared drive not found: " + DriveId);
                    found = items.Where(x => x.DriveId == DriveId);
                }
                else
                    throw StubDomain.Error(HttpStatusCode.BadRequest, "invalid", "Invalid Value");

                var files = found.Select(x => StubDomain.ToFile(x, Account, items)).Where(x => !onlyNotTrashed || x.Trashed != true).ToList();
                // PageSize is not capped here, unlike the real 1000-file limit, and there is no
                // orderBy: files keep the walk order of Items.
                var page = StubDomain.Page(files, PageToken, PageSize, 100, out string next);
                string fields = Fields ?? "nextPageToken,files(id,name,mimeType)";
                return new FileList
                {
                    Files = page.Select(x => Select(x, Inner(fields, "files") ?? "")).ToList(),
                    NextPageToken = TopLevelNames(fields).Contains("nextPageToken") ? next : null
                };
            }
        }
    }

    public class DrivesResource
    {
        private readonly DriveService _service;
        public DrivesResource(DriveService service) { _service = service; }

        public ListRequest List() => new ListRequest(_service.Account);

        public class ListRequest : StubRequest<DriveList>
        {
            public ListRequest(string account) : base(account) { }

            public bool? UseDomainAdminAccess { get; set; }
            public int? PageSize { get; set; }
            public string PageToken { get; set; }

            protected override DriveList Run()
            {
                bool admin = UseDomainAdminAccess == true;
                if (admin && !StubDomain.CheckAccount(Account).Admin)
                    throw StubDomain.Error(HttpStatusCode.Forbidden, "forbidden", "The user does not have sufficient permissions.");
                var drives = StubDomain.Drives().Where(d => admin || d.Members.Contains(Account)).Select(d => new Drive { Id = d.Id, Name = d.Name }).ToList();
                var page = StubDomain.Page(drives, PageToken, PageSize, 10, out string next);
                return new DriveList { Drives = page, NextPageToken = next };
            }
        }
    }

    public class PermissionsResource
    {
        private readonly DriveService _service;
        public PermissionsResource(DriveService service) { _service = service; }

        public ListRequest List(string fileId) => new ListRequest(_service.Account, fileId);

        public class ListRequest : StubRequest<PermissionList>
        {
            private readonly string _fileId;
            public ListRequest(string account, string fileId) : base(account) { _fileId = fileId; }

            public bool? UseDomainAdminAccess { get; set; }
            public bool? SupportsAllDrives { get; set; }
            public string PageToken { get; set; }

            protected override PermissionList Run()
            {
                bool admin = UseDomainAdminAccess == true;
                if (admin && !StubDomain.CheckAccount(Account).Admin)
                    throw StubDomain.Error(HttpStatusCode.Forbidden, "forbidden", "The user does not have sufficient permissions.");
                var drive = StubDomain.Drives().FirstOrDefault(d => d.Id == _fileId);
                List<Permission> perms;
                if (drive != null && SupportsAllDrives == true && (admin || drive.Members.Contains(Account)))
                    perms = drive.Members.Select(m => new Permission { EmailAddress = m, Role = "organizer", Type = "user" }).ToList();
                else
                {
                    var item = StubDomain.Find(Account, _fileId, StubDomain.Items());
                    // A shared drive item has no owner, so this permission carries a null
                    // EmailAddress, while the real service lists no owner there; drive members and
                    // readers granted on an enclosing folder, which CanSee honours, are not
                    // listed.
                    perms = new List<Permission> { new Permission { EmailAddress = item.Owner, Role = "owner", Type = "user" } };
                    perms.AddRange(StubDomain.Lines("shared.txt").Select(x => x.Split('|')).Where(x => x.Length == 2 && x[0].Trim().Equals(item.Key, StringComparison.OrdinalIgnoreCase))
                        .Select(x => new Permission { EmailAddress = x[1].Trim().ToLowerInvariant(), Role = "reader", Type = "user" }));
                }
                var page = StubDomain.Page(perms, PageToken, null, 100, out string next);
                return new PermissionList { Permissions = page, NextPageToken = next };
            }
        }
    }
}
