/*
 * Holds MIME type strings as static readonly fields: Google Drive native types under the
 * application/vnd.google-apps prefix, and ordinary file formats. SingleFileExporter compares a
 * file's type against an export mapping list first, then uses DriveGenericApps as a prefix test. A
 * native type without a mapping is ignored, and anything else is downloaded as binary content.
 */
namespace DriveExportLIB
{
    public class MimeType
    {

        /// <summary>
        /// Only a prefix, shared by every Drive-native type below. It is used with StartsWith
        /// rather than as a complete type.
        /// </summary>
        public static readonly string DriveGenericApps = "application/vnd.google-apps";
        public static readonly string DriveDocument = "application/vnd.google-apps.document";
        public static readonly string DriveDrawing = "application/vnd.google-apps.drawing";
        public static readonly string DriveFile = "application/vnd.google-apps.file";
        public static readonly string DriveFolder = "application/vnd.google-apps.folder";
        public static readonly string DriveForm = "application/vnd.google-apps.form";
        public static readonly string DriveFusionTable = "application/vnd.google-apps.fusiontable";
        public static readonly string DrivePhoto = "application/vnd.google-apps.photo";
        public static readonly string DrivePresentation = "application/vnd.google-apps.presentation";
        public static readonly string DriveScript = "application/vnd.google-apps.script";
        public static readonly string DriveSites = "application/vnd.google-apps.sites";
        public static readonly string DriveSpreadsheet = "application/vnd.google-apps.spreadsheet";
        public static readonly string DriveUnknown = "application/vnd.google-apps.unknown";
        public static readonly string DriveVideo = "application/vnd.google-apps.video";
        public static readonly string DriveAppSDK = "application/vnd.google-apps.drive-sdk";
        public static readonly string DriveMap = "application/vnd.google-apps.map";
        /// <summary>
        /// The entries from here on are standard formats, usable as export targets or as types of
        /// plain uploaded files.
        /// </summary>
        public static readonly string HTML = "text/html";
        public static readonly string TXT = "text/plain";
        public static readonly string RTF = "application/rtf";
        public static readonly string ODT = "application/vnd.oasis.opendocument.text";
        public static readonly string ODS = "application/x-vnd.oasis.opendocument.spreadsheet";
        public static readonly string PDF = "application/pdf";
        public static readonly string DOCX = "application/vnd.openxmlformats-officedocument.wordprocessingml.document";
        public static readonly string PPTX = "application/vnd.openxmlformats-officedocument.presentationml.presentation";
        public static readonly string XLSX = "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet";
        public static readonly string CSV = "text/csv";
        public static readonly string JPEG = "image/jpeg";
        public static readonly string PNG = "image/png";
        public static readonly string SVG = "image/svg+xml";
        /// <summary>
        /// JSON holds the Apps Script JSON type, not the generic application/json type.
        /// </summary>
        public static readonly string JSON = "application/vnd.google-apps.script+json";
    }
}
