/*
 * Recovers an export that Drive refused for exceeding its size limit. CanRun recognises that one
 * error. Execute fetches the item's export links, picks the one for the target MIME type from
 * CommonProcessing.MimeTypeExportExtensionList, and copies that URL's body into the caller's
 * stream using the service's authenticated HttpClient. Every outcome, including exceptions, comes
 * back as a Result and is never thrown.
 */
using Google;
using Google.Apis.Drive.v3;
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;

namespace DriveExportLIB
{
    /// <summary>
    /// WORKAROUND1: a document over the export size limit is downloaded from its export link
    /// </summary>
    internal class BigExportWorkAround
    {
        /// <summary>
        /// FileSize is set only on success. LogMessage holds either the byte count and link, or the
        /// reason for failure.
        /// </summary>
        public class Result
        {
            public MediaDownloadResult DownloadResult { get; set; }
            public long FileSize { get; set; }
            public string LogMessage { get; set; }
        }

        /// <summary>
        /// True only for a GoogleApiException with status 403 whose first listed error has reason
        /// exportSizeLimitExceeded. Any other 403, or one with an empty Errors list, returns false.
        /// </summary>
        public static bool CanRun(Exception ex)
        {
            return ex is GoogleApiException apiEx && apiEx.HttpStatusCode == HttpStatusCode.Forbidden && apiEx.Error != null && apiEx.Error.Errors != null && apiEx.Error.Errors.Count > 0 && apiEx.Error.Errors[0].Reason == "exportSizeLimitExceeded";
        }

        public static async Task<Result> Execute(DriveService driveService, Google.Apis.Drive.v3.Data.File driveFile, Stream outStream)
        {
            try
            {
                // Null when the item's MIME type has no row in the table. In that case the lookup
                // below fails and ERROR is returned.
                MimeTypeExportExtension mapper = CommonProcessing.MimeTypeExportExtensionList.SingleOrDefault(x => x.ItemMimeType == driveFile.MimeType);

                var req = driveService.Files.Get(driveFile.Id);
                req.Fields = "exportLinks";
                Google.Apis.Drive.v3.Data.File file = null;
                // Runs synchronously through Exporter.PL.Execute, but unlike
                // GoogleServices.Execute it is not counted in GAPICalls.
                Exporter.PL.Execute(() => { file = req.Execute(); });

                string link = null;
                if (mapper == null || file.ExportLinks == null || !file.ExportLinks.TryGetValue(mapper.ExportMimeType, out link))
                {
                    return new Result() { DownloadResult = MediaDownloadResult.ERROR, LogMessage = $"No export link for {driveFile.MimeType} to {mapper?.ExportMimeType}" };
                }

                using (var response = await driveService.HttpClient.GetAsync(link).ConfigureAwait(false))
                {
                    if (!response.IsSuccessStatusCode)
                    {
                        return new Result() { DownloadResult = MediaDownloadResult.ERROR, LogMessage = $"Download failed: {(int)response.StatusCode} {response.ReasonPhrase} [{link}]" };
                    }

                    // Truncating and rewinding first makes the stream hold exactly the downloaded
                    // bytes, whatever it contained before.
                    outStream.SetLength(0);
                    outStream.Position = 0;
                    await response.Content.CopyToAsync(outStream).ConfigureAwait(false);
                    return new Result() { DownloadResult = MediaDownloadResult.OK, FileSize = outStream.Length, LogMessage = $"Downloaded {outStream.Length} bytes [{link}]" };
                }
            }
            catch (Exception ex)
            {
                // Exceptions from any step, including the Files.Get call, become an ERROR result
                // that keeps only the message.
                return new Result() { DownloadResult = MediaDownloadResult.ERROR, LogMessage = ex.Message };
            }
        }
    }
}
