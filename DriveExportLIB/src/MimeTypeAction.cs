namespace DriveExportLIB
{
    public class MimeTypeAction
    {
        public ExportAction Type { get; set; }
        public string ExportMimeTpye { get; set; }
        public string FileExtension { get; set; }
    }
}
