using System.Threading;

namespace DriveExportLIB
{
    /// <summary>
    /// Export of a team drive, acting as its FirstUserEmail, within the documents allowed by the license
    /// </summary>
    public class TeamDriveExporter : CommonProcessing
    {
        private MyTeamDrive _teamDrive;
        private string _folder;
        private int _allowedItems;

        /// <summary>
        /// allowedItems is the number of documents the license still allows for this drive; it is
        /// handed unchanged to ExportDrive.
        /// </summary>
        public TeamDriveExporter(MyTeamDrive teamDrive, string folder, DriveExportConfig cfg, int allowedItems, CancellationToken cancellationToken) : base(cfg, cancellationToken)
        {
            _teamDrive = teamDrive;
            _folder = folder;
            _allowedItems = allowedItems;
        }

        /// <summary>
        /// Returns the number of documents processed
        /// </summary>
        public int Exec()
        {
            // The team drive ID is passed twice, as the drive's identity and in a second position,
            // where user exports pass null.
            return ExportDrive(_teamDrive, _teamDrive.TeamDriveID, _teamDrive.FirstUserEmail, _teamDrive.TeamDriveID, _folder, _allowedItems);
        }
    }
}
