/*
 * Holds one record per exported item: the user and Drive item it came from, the action and format
 * applied, where it was saved locally, and how the download went.
 */
using Google.Apis.Upload;
using System;

namespace DriveExportLIB
{
    public class ExportedItem
    {
        public String UserName { get; set; }
        public String GoogleID { get; set; }
        public String Title { get; set; }
        public DateTime? ModifiedDate { get; set; }
        public bool IsOrphaned { get; set; }
        public String Format { get; set; }
        public ExportAction Action { get; set; }
        public String LocalFolder { get; set; }
        public String LocalFileName { get; set; }
        public MediaDownloadResult Result { get; set; }
        public Int64 Size { get; set; }
        public DateTime? DownloadDate { get; set; }
        public Int32 DownloadTimeMillis { get; set; }
        public String ErrorDetails { get; set; }
    }
}
