/*
 * Defines the library's own exception hierarchy under CustomException. SingleFileExporter rethrows
 * any CustomException unchanged and wraps every other exception in GeneralErrorDownload, so these
 * types mark failures that the exporter has already described with the file path.
 */
using System;

namespace DriveExportLIB
{
    public class CustomException : ApplicationException
    {
        public CustomException(string message) : base(message) { }
        public CustomException(string message, Exception innerException) : base(message, innerException) { }
    }

    public class GeneralErrorDownload : CustomException
    {
        public GeneralErrorDownload(string message, Exception innerException) : base(message, innerException) { }
    }

    public class MyPathTooLongException : CustomException
    {
        public string FullPath { get; set; }

        /// <summary>
        /// Keeps the full target path in FullPath so callers can report it without parsing the
        /// message.
        /// </summary>
        public MyPathTooLongException(string message, Exception innerException, string fullPath) : base(message, innerException)
        {
            this.FullPath = fullPath;
        }
    }

    public class ExportedFileIsEmptyException : CustomException
    {
        public string FullPath { get; set; }

        public ExportedFileIsEmptyException(string message, string fullPath) : base(message)
        {
            this.FullPath = fullPath;
        }
    }

    public class WrongFileMD5 : CustomException
    {
        public WrongFileMD5(string message) : base(message) { }
    }



}
