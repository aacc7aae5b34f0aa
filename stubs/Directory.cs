// STAND-IN, not Google code: the members of the Admin SDK Directory client (Google.Apis.Admin.Directory.directory_v1)
// that DriveExport calls, served in-process from directory.txt of the StubDomain folder (see README.md).
using Google.Apis.Admin.Directory.directory_v1.Data;
using Google.Apis.Services;
using Google.Apis.Stub;
using System.Collections.Generic;
using System.Linq;
using System.Net;

namespace Google.Apis.Admin.Directory.directory_v1.Data
{
    public class User
    {
        public string PrimaryEmail { get; set; }
        public bool? Suspended { get; set; }
        public string OrgUnitPath { get; set; }
    }

    public class Users
    {
        public IList<User> UsersValue { get; set; }
        public string NextPageToken { get; set; }
    }

    public class Member
    {
        public string Email { get; set; }
        public string Type { get; set; }
    }

    public class Members
    {
        public IList<Member> MembersValue { get; set; }
        public string NextPageToken { get; set; }
    }
}

namespace Google.Apis.Admin.Directory.directory_v1
{
    public class DirectoryService : BaseClientService
    {
        public static class Scope
        {
            public const string AdminDirectoryUserReadonly = "https://www.googleapis.com/auth/admin.directory.user.readonly";
            public const string AdminDirectoryGroupMemberReadonly = "https://www.googleapis.com/auth/admin.directory.group.member.readonly";
        }

        internal string Account { get; }

        public DirectoryService(Initializer initializer) : base(StubHttpClientFactory.Wrap(initializer))
        {
            Account = StubDomain.Account(initializer);
            Users = new UsersResource(this);
            Members = new MembersResource(this);
        }

        public UsersResource Users { get; }
        public MembersResource Members { get; }

        public override string Name => "admin";
        public override string BaseUri => "https://admin.googleapis.com/";
        public override string BasePath => "";
        public override IList<string> Features => new string[0];

        internal static void CheckAdmin(string account)
        {
            if (!StubDomain.CheckAccount(account).Admin)
                throw StubDomain.Error(HttpStatusCode.Forbidden, "forbidden", "Not Authorized to access this resource/api");
        }
    }

    public class UsersResource
    {
        private readonly DirectoryService _service;
        public UsersResource(DirectoryService service) { _service = service; }

        public ListRequest List() => new ListRequest(_service.Account);

        public class ListRequest : StubRequest<Data.Users>
        {
            public ListRequest(string account) : base(account) { }

            public string Domain { get; set; }
            public string Customer { get; set; }
            public int? MaxResults { get; set; }
            public string PageToken { get; set; }

            protected override Data.Users Run()
            {
                DirectoryService.CheckAdmin(Account);
                // Only the literal alias my_customer is accepted here; the real service also takes
                // the domain's customer ID, which this stub answers with 400 badRequest.
                if (string.IsNullOrEmpty(Domain) && Customer != "my_customer")
                    throw StubDomain.Error(HttpStatusCode.BadRequest, "badRequest", "Bad Request");
                var users = StubDomain.Users().Where(u => string.IsNullOrEmpty(Domain) || u.Email.EndsWith("@" + Domain.ToLowerInvariant()))
                    .Select(u => new User { PrimaryEmail = u.Email, Suspended = u.Suspended, OrgUnitPath = u.OrgUnit }).ToList();
                // MaxResults is not capped here, while the real service limits a users page to
                // 500.
                var page = StubDomain.Page(users, PageToken, MaxResults, 100, out string next);
                return new Data.Users { UsersValue = page, NextPageToken = next };
            }
        }
    }

    public class MembersResource
    {
        private readonly DirectoryService _service;
        public MembersResource(DirectoryService service) { _service = service; }

        public ListRequest List(string groupKey) => new ListRequest(_service.Account, groupKey);

        public class ListRequest : StubRequest<Data.Members>
        {
            private readonly string _groupKey;
            public ListRequest(string account, string groupKey) : base(account) { _groupKey = groupKey; }

            public int? MaxResults { get; set; }
            public string PageToken { get; set; }

            protected override Data.Members Run()
            {
                DirectoryService.CheckAdmin(Account);
                var groups = StubDomain.Groups();
                if (!groups.ContainsKey(_groupKey.ToLowerInvariant()))
                    throw StubDomain.Error(HttpStatusCode.NotFound, "notFound", "Resource Not Found: groupKey");
                // Every member comes back with Type USER and no role, even a nested group, which
                // the real service reports as GROUP; groupKey matches only group emails, not IDs
                // or aliases.
                var members = groups[_groupKey.ToLowerInvariant()].Select(m => new Member { Email = m, Type = "USER" }).ToList();
                var page = StubDomain.Page(members, PageToken, MaxResults, 200, out string next);
                return new Data.Members { MembersValue = page, NextPageToken = next };
            }
        }
    }
}
