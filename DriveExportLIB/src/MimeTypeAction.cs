/*
 * Pairs an export action with its target MIME type and file extension.
 */
namespace DriveExportLIB
{
    public class MimeTypeAction
    {
        public ExportAction Type { get; set; }
        public string ExportMimeType { get; set; }
        public string FileExtension { get; set; }
    }
}
