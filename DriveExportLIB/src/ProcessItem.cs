using System;

namespace DriveExportLIB
{
    /// <summary>
    /// A user or a team drive to export, with its status and statistics
    /// </summary>
    public abstract class ProcessItem
    {
        /// <summary>
        /// The report groups items by the name of this status and shows it on each row.
        /// </summary>
        public ProcessItemStatus Status { get; set; } = ProcessItemStatus.ToBeProcessed;
        public string ErrorDetails { get; set; }
        /// <summary>
        /// Stays null until set; the report then shows an empty cell.
        /// </summary>
        public DateTime? StartDT { get; set; }
        public DateTime? EndDT { get; set; }

        public int Statistics_DocCountFiltered { get; set; }
        public int Statistics_FolderCountFiltered { get; set; }
        public int Statistics_DownloadOK { get; set; }
        public int Statistics_DownloadNOTMANAGED { get; set; }
        public int Statistics_DownloadSKIP { get; set; }
        public int Statistics_DownloadERROR { get; set; }
    }

    public class User : ProcessItem
    {
        public string PrimaryEmail { get; set; }
    }

    /// <summary>
    /// ReportBuilder treats every ProcessItem that is not a User as this type.
    /// </summary>
    public class MyTeamDrive : ProcessItem
    {
        public string TeamDriveID { get; set; }
        public string TeamDriveName { get; set; }
        /// <summary>
        /// Member of the team drive used to export it
        /// </summary>
        public string FirstUserEmail { get; set; }
    }
}
