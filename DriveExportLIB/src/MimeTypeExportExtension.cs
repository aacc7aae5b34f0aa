/*
 * Maps a source item MIME type to the MIME type and file extension used when exporting it.
 */
using System;

namespace DriveExportLIB
{
    public class MimeTypeExportExtension
    {
        public String ItemMimeType { get; set; }
        public String ExportMimeType { get; set; }
        public String FileExtension { get; set; }
    }
}
