/*
 * Exports one user's drive: it works out the user's output folder and passes it to the shared
 * ExportDrive routine with an allowed-items value of -1 and no team drive ID.
 */
using System.IO;
using System.Threading;

namespace DriveExportLIB
{
    /// <summary>
    /// Export of a user's drive into OutputFolder/email
    /// </summary>
    public class UserExporter : CommonProcessing
    {
        private User _user;

        public UserExporter(User user, DriveExportConfig cfg, CancellationToken cancellationToken) : base(cfg, cancellationToken)
        {
            _user = user;
        }

        public void Exec()
        {
            string email = _user.PrimaryEmail;
            string folder = Path.Combine(_cfg.OutputFolder, _cfg.RemoveDomainFromFolderName ? email.Split('@')[0] : email);

            ExportDrive(_user, email, email, null, folder, -1);
        }
    }
}
