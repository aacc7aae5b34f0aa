/*
 * Downloads or exports one Drive file into a local folder and returns an ExportedItem describing
 * the outcome. Process classifies the MIME type as export of a native document, binary download,
 * or ignore. It then builds a local name that is extended, shortened and resolved through the file
 * mapper, skips the write when the local copy already matches, and otherwise streams the content,
 * checks MD5 and stamps the Drive modification time. Failed attempts are retried up to five times,
 * but path-too-long and empty-export failures stop at once. Counters must be set before Process
 * runs; Log is optional.
 */
using Google;
using Google.Apis.Download;
using Google.Apis.Drive.v3;
using Google.Apis.Drive.v3.Data;
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace DriveExportLIB
{


    public class SingleFileExporter
    {
        private DriveService _driveService;
        private string _currentuserEmailOrTeamDrive;
        private GID2FileMap _fileMapper;
        private DriveExportConfig _cfg;
        private CancellationToken _cancellationToken;

        public Log Log { get; set; }
        public Counters Counters { get; set; }

        /// <summary>
        /// Log is optional, so messages are dropped when no delegate is assigned.
        /// </summary>
        private void DoLog(LogLevel level, string userName, string message)
        {
            if (this.Log != null)
                this.Log(level, userName, message);
        }


        public SingleFileExporter(DriveService driveService, string currentuserEmailOrTeamDrive, GID2FileMap fileMapper, DriveExportConfig cfg, CancellationToken cancellationToken)
        {
            _driveService = driveService;
            _currentuserEmailOrTeamDrive = currentuserEmailOrTeamDrive;
            _fileMapper = fileMapper;
            _cfg = cfg;
            _cancellationToken = cancellationToken;
        }

        /// <summary>
        /// Handles one file end to end and always returns an ExportedItem; errors are recorded in
        /// it rather than thrown.
        /// </summary>
        public ExportedItem Process(Google.Apis.Drive.v3.Data.File driveFile, string currentFolderPath)
        {
            DoLog(LogLevel.DEBUG, _currentuserEmailOrTeamDrive, $"ProcFile : {currentFolderPath} --> {driveFile.Name}");
            // Counted for every file, including ignored and skipped ones.
            this.Counters.IncrementDocProcessed();

            MimeTypeAction action = DetectTheAction(driveFile.MimeType);

            // The timer covers all attempts, retries and logging, not only transfer time.
            DateTime start = DateTime.Now;
            MediaDownloadResult result = MediaDownloadResult.UNDEFINED;
            string err = null;
            long fileSize = 0;
            string logFileName = null;

            // Starts with placeholder values; Result, ErrorDetails, Size, DownloadTimeMillis and
            // LocalFileName are set after the retry loop.
            ExportedItem exportedItem = new ExportedItem()
            {
                UserName = _currentuserEmailOrTeamDrive,
                GoogleID = driveFile.Id,
                Title = driveFile.Name,
                ModifiedDate = driveFile.ModifiedTime,
                Action = action.Type,
                LocalFolder = currentFolderPath,
                LocalFileName = "",
                Result = MediaDownloadResult.UNDEFINED,
                Format = "",
                Size = -1,
                DownloadDate = DateTime.Now,
                DownloadTimeMillis = -1,
                IsOrphaned = false
            };


            // retry is decremented at the top of each pass, so the attempts see 4, 3, 2, 1, 0, at
            // most five in all. The loop ends when the result is not ERROR or retry reaches 0.
            int retry = 5;
            do
            {
                retry--;
                // Cleared on each attempt, so a retry that succeeds leaves no error detail from
                // earlier attempts.
                err = null;
                try
                {
                    if (action.Type == ExportAction.IGNORE)
                    {
                        // Ignored files are recorded with the Drive name in braces; nothing is
                        // written locally.
                        logFileName = $"{{{driveFile.Name}}}";
                        result = MediaDownloadResult.NOT_MANAGED;
                    }
                    else
                    {
                        // Only exports get a suffix: "Budget" with prefix "_g" and extension
                        // "xlsx" becomes "Budget_g.xlsx". Binary downloads keep the Drive name.
                        string decoratedFileName = driveFile.Name + (action.Type == ExportAction.EXPORT ? $"{this._cfg.CustomExtensionPrefixForDocuments}.{action.FileExtension}" : ""); //Decorate with right extension
                        // Shortening happens before the mapper, so mapping works on the
                        // final-length name.
                        decoratedFileName = this.CutTooLongFileName(decoratedFileName);
                        decoratedFileName = _fileMapper.ResolveMapping(driveFile.Id, currentFolderPath, decoratedFileName); //Workaround for duplicated file on same folder

                        // The name after mapping is what is written and what appears in the TSV.
                        logFileName = decoratedFileName;

                        string fileNameFP = Path.Combine(currentFolderPath, decoratedFileName);
                        // Exports pass no size, so the check only requires a non-empty local file,
                        // while downloads compare exact size. ModifiedTime.Value throws if Drive
                        // returned no modification time.
                        if (this.CheckIfFileMustBeWrite(fileNameFP, driveFile.ModifiedTime.Value, action.Type == ExportAction.EXPORT ? null : driveFile.Size, driveFile.Md5Checksum))
                        {
                            try
                            {

                                // FileMode.Create truncates any existing local copy before
                                // writing.
                                using (FileStream outStream = new FileStream(fileNameFP, FileMode.Create))
                                {
                                    IDownloadProgress progress = null;

                                    // Counted once per attempt; the acknowledge-abuse re-request
                                    // below is not counted separately.
                                    this.Counters.IncrementGAPICalls();
                                    //Start Download
                                    if (action.Type == ExportAction.EXPORT)
                                    {
                                        // Format records the export extension; binary downloads
                                        // record "BINARY".
                                        exportedItem.Format = action.FileExtension;
                                        Exporter.PL.Execute(() =>
                                        {
                                            progress = _driveService.Files.Export(driveFile.Id, action.ExportMimeType).DownloadAsync(outStream, this._cancellationToken).Result;
                                        });
                                        // With ActivateWA1 off, a zero-byte export is final: retry
                                        // is set to 0 and the empty-file exception ends the loop.
                                        // With it on, the status handling below decides.
                                        if (progress.BytesDownloaded == 0 && !_cfg.ActivateWA1)
                                        {
                                            retry = 0;
                                            throw new ExportedFileIsEmptyException($"Exported file is zero length [{fileNameFP}] EXCEPTION: {progress.Exception?.Message}", fileNameFP);
                                        }
                                    }
                                    else
                                    {
                                        exportedItem.Format = "BINARY";
                                        Exporter.PL.Execute(() =>
                                        {
                                            var req = _driveService.Files.Get(driveFile.Id);
                                            progress = req.DownloadAsync(outStream, this._cancellationToken).Result;

                                            // Retries once with AcknowledgeAbuse set, only for a
                                            // 403 whose first error reason is
                                            // cannotDownloadAbusiveFile and only when the config
                                            // holds the confirm value. The same output stream is
                                            // reused.
                                            if (progress.Exception is GoogleApiException apiEx && apiEx.HttpStatusCode == HttpStatusCode.Forbidden && apiEx.Error != null && apiEx.Error.Errors != null && apiEx.Error.Errors.Count>0 && apiEx.Error.Errors[0].Reason== "cannotDownloadAbusiveFile" && this._cfg.GoogleAcknowledgeAbuse == DriveExportConfig.GoogleAcknowledgeAbuseConfirm)
                                            {
                                                req = _driveService.Files.Get(driveFile.Id);
                                                req.AcknowledgeAbuse = true;
                                                progress = req.DownloadAsync(outStream, this._cancellationToken).Result;
                                            }
                                                
                                        });
                                    }

                                    // Taken from the download progress; the workaround below may
                                    // replace it with its own size.
                                    fileSize = progress.BytesDownloaded;
                                    // Failed and Completed are the only handled statuses; any
                                    // other status throws, is wrapped as GeneralErrorDownload and
                                    // retried.
                                    if (progress.Status == DownloadStatus.Failed)
                                    {
                                        err = $"Error in MediaDownloader. Filename: [{fileNameFP}]  EXCEPTION: {progress.Exception?.Message} {{RETRY={retry.ToString()}}}";

                                        // The workaround runs only when enabled and when
                                        // BigExportWorkAround.CanRun accepts the exception. Its
                                        // result and size replace the standard ones, and err is
                                        // cleared on OK.
                                        if (_cfg.ActivateWA1 && BigExportWorkAround.CanRun(progress.Exception))
                                        {
                                            //BigExportWorkArround
                                            if (_cfg.DebugMode)
                                            {
                                                DoLog(LogLevel.INFOM, this._currentuserEmailOrTeamDrive, $"Standard error was: {err}");
                                                DoLog(LogLevel.INFOM, this._currentuserEmailOrTeamDrive, $"Try WORKAROUND1");
                                            }
                                            this.Counters.IncrementGAPICalls();
                                            BigExportWorkAround.Result waRes = BigExportWorkAround.Execute(_driveService, driveFile, outStream).Result;
                                            result = waRes.DownloadResult;
                                            fileSize = waRes.FileSize;
                                            if (result == MediaDownloadResult.OK)
                                            {
                                                err = null;
                                                this.Counters.IncrementWA1OK();
                                            }
                                            else
                                                this.Counters.IncrementWA1ERR();
                                            DoLog(result == MediaDownloadResult.OK ? LogLevel.INFOM : LogLevel.ERROR, this._currentuserEmailOrTeamDrive, $"WORKAROUND1 >>> Result: {waRes.DownloadResult.ToString()} >>> Info: {waRes.LogMessage}");
                                        }
                                        else
                                        {
                                            // Without the workaround, the result is ERROR, so the
                                            // loop tries again while retries remain.
                                            DoLog(LogLevel.ERROR, this._currentuserEmailOrTeamDrive, err + Environment.NewLine + progress.Exception?.ToString());
                                            result = MediaDownloadResult.ERROR;
                                        }
                                    }
                                    else if (progress.Status == DownloadStatus.Completed)
                                    {
                                        result = MediaDownloadResult.OK;
                                    }
                                    else
                                        throw new ApplicationException($"Unmanaged MediaDownloader status [{progress.Status.ToString()}]");
                                }

                                // Runs after the using block has closed the stream, so the hash
                                // covers the complete file. Both sides are lowercased, and a
                                // mismatch throws WrongFileMD5, which passes through and triggers
                                // a retry.
                                if (result == MediaDownloadResult.OK && !String.IsNullOrEmpty(driveFile.Md5Checksum))
                                {
                                    string md5 = CalculateMD5(fileNameFP).ToLower();
                                    if (md5 != driveFile.Md5Checksum.ToLower())
                                        throw new WrongFileMD5($"[{fileNameFP}] localHash=" + "{" + md5 + "} googleHash={" + driveFile.Md5Checksum + "}");
                                }

                                if (result == MediaDownloadResult.OK)
                                {
                                    var localFile = new FileInfo(fileNameFP);
                                    // Stamping the Drive time lets CheckIfFileMustBeWrite on a
                                    // later run find the timestamps within 2 seconds and skip the
                                    // file.
                                    localFile.LastWriteTime = driveFile.ModifiedTime.Value; //Update LOCAL date
                                }



                            }

                            catch (PathTooLongException ex)
                            {
                                // retry is set to 0 so a path that is too long is not attempted
                                // again.
                                retry = 0;
                                throw new MyPathTooLongException($"The specified path or file name is too long [{fileNameFP}]", ex, fileNameFP);
                            }
                            catch (CustomException) { throw; }
                            catch (Exception ex)
                            {
                                // Non-custom exceptions are wrapped with the file name;
                                // CustomException subclasses, caught just above, keep their own
                                // messages.
                                throw new GeneralErrorDownload($"Filename: [{fileNameFP}] Exception: {ex.Message}", ex);
                            }
                        }
                        else
                        {
                            // The local file already matches, so no API call is made.
                            result = MediaDownloadResult.SKIP;
                        }

                    }
                }
                catch (Exception ex)
                {
                    // The logged text includes the retries left; err is then reduced to the bare
                    // message stored in the ExportedItem.
                    err = $"ERROR - file={{{driveFile.Name}}} Exception={{{ex.Message}}} Retry={{{retry.ToString()}}}";
                    DoLog(LogLevel.ERROR, this._currentuserEmailOrTeamDrive, err);
                    if (this._cfg.DebugMode)
                        DoLog(LogLevel.ERROR, this._currentuserEmailOrTeamDrive, "Exception details:" + ex.ToString());

                    // ERROR keeps the loop going unless retry was set to 0 or has run out.
                    result = MediaDownloadResult.ERROR;
                    err = ex.Message;
                }
            } while (result == MediaDownloadResult.ERROR && retry != 0);

            //Stats
            double seconds = DateTime.Now.Subtract(start).TotalSeconds; //contains total downloadtime+retry+log
            // Bytes and time are added only when data was received; the seconds include every
            // retry.
            if (fileSize > 0)
            {
                this.Counters.AddToMediaDownloadByte(fileSize);
                this.Counters.AddToMediaDownloadTime(seconds);
            }

            // Removes tabs and line breaks from the stored error; WriteTSV also sanitizes its
            // fields.
            if (err != null)
                err = System.Text.RegularExpressions.Regex.Replace(err, @"\t|\r|\n", "");

            exportedItem.Result = result;
            exportedItem.ErrorDetails = err;
            exportedItem.Size = fileSize;
            // Truncated to whole milliseconds: 1.2345 s becomes 1234.
            exportedItem.DownloadTimeMillis = (int)(seconds * 1000);
            exportedItem.LocalFileName = logFileName;


            // Exactly one result counter is incremented per file, matching the final result.
            this.UpdateMediaDownloadCounter(result);

            return exportedItem;
        }

        /// <summary>
        /// Precedence: an entry in the export mapping list means EXPORT, a google-apps type without
        /// a mapping means IGNORE, and anything else means DOWNLOAD. SingleOrDefault throws if two
        /// mappings share the same source type.
        /// </summary>
        private MimeTypeAction DetectTheAction(string mimeType)
        {

            MimeTypeExportExtension mimeType_Mapper = CommonProcessing.MimeTypeExportExtensionList.SingleOrDefault(x => x.ItemMimeType == mimeType);
            if (mimeType_Mapper != null)
                return new MimeTypeAction { Type = ExportAction.EXPORT, ExportMimeType = mimeType_Mapper.ExportMimeType, FileExtension = mimeType_Mapper.FileExtension };
            else if (mimeType.StartsWith(MimeType.DriveGenericApps)) //Unsupported type
                return new MimeTypeAction { Type = ExportAction.IGNORE, ExportMimeType = null, FileExtension = null };
            else
                return new MimeTypeAction { Type = ExportAction.DOWNLOAD, ExportMimeType = null, FileExtension = null };
        }

        private string CutTooLongFileName(string fileName)
        {
            // Names at or under MaxFilenameLength are returned unchanged.
            if (fileName.Length > _cfg.MaxFilenameLength)
            {
                var extension = Path.GetExtension(fileName);
                // With a limit of 20 and "averyveryverylongname.pdf" (25 characters), the
                // extension ".pdf" gives 20 - 4 - 9 = 7, so the result is "averyve", "_", 8 hex
                // characters and ".pdf", exactly 20 characters.
                var maxLength = _cfg.MaxFilenameLength - extension.Length - 9; // "_" and the 8 characters of the hash
                // Keeps at least one character of the base name when the extension is long.
                if (maxLength < 1) maxLength = 1;
                // The hash is taken over the full original name, so long names that share a prefix
                // still get different results.
                fileName = fileName.Substring(0, maxLength) + "_" + this.CalculateHash(fileName) + extension;
                return fileName;
            }
            else
            {
                return fileName;
            }
        }

        /// <summary>
        /// Returns true, meaning write, when the file is missing, the size differs (or the file is
        /// empty when no size is given), the timestamps differ by more than 2 seconds, or MD5
        /// checking is on and the hash differs. Otherwise it returns false and the caller records
        /// SKIP.
        /// </summary>
        private bool CheckIfFileMustBeWrite(string fileNameFP, DateTime modifiedDT, long? size, string md5Checksum)
        {
            if (!System.IO.File.Exists(fileNameFP)) return true;

            var localFile = new FileInfo(fileNameFP);

            if (size != null)
            {
                if (localFile.Length != size)
                {
                    return true;
                }
            }
            else
            {
                // Without a reference size, any non-empty local file passes this step.
                if (localFile.Length == 0)
                {
                    return true;
                }
            }

            // Local 10:00:01 against Drive 10:00:02.5 is 1.5 seconds apart, which is within
            // tolerance, so the file is not rewritten on that basis.
            if (Math.Abs(localFile.LastWriteTime.Subtract(modifiedDT).TotalSeconds) > 2)
            {
                return true;
            }

            //MD5 Exists?
            if (_cfg.ActivateMD5Check && !String.IsNullOrEmpty(md5Checksum))
            {
                // Reads the whole local file, so enabling ActivateMD5Check costs a full read of
                // every unchanged file.
                if (CalculateMD5(fileNameFP).ToLower() != md5Checksum.ToLower())
                {
                    return true;
                }
            }

            return false;
        }

        private string CalculateMD5(string fileNameFP)
        {
            // FileShare.ReadWrite allows opening even while another handle has the file open for
            // writing.
            using (var stream = new FileStream(fileNameFP, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                // Returns 32 uppercase hex characters without dashes; callers lowercase before
                // comparing.
                return BitConverter.ToString(MD5.Create().ComputeHash(stream)).Replace("-", "");
            }
        }

        private string CalculateHash(string value)
        {
            // Keeps the first 4 bytes of the MD5 of the UTF-8 name, giving 8 lowercase hex
            // characters, which matches the 9 characters CutTooLongFileName reserves with the
            // underscore.
            return BitConverter.ToString(MD5.Create().ComputeHash(Encoding.UTF8.GetBytes(value)), 0, 4)
                .Replace("-", string.Empty).ToLower();
        }

        /// <summary>
        /// An UNDEFINED result increments no counter.
        /// </summary>
        private void UpdateMediaDownloadCounter(MediaDownloadResult result)
        {
            if (result == MediaDownloadResult.OK)
                this.Counters.IncrementMediaDownloadOK();

            if (result == MediaDownloadResult.ERROR)
                this.Counters.IncrementMediaDownloadERR();
            if (result == MediaDownloadResult.SKIP)
                this.Counters.IncrementMediaSkipped();

            if (result == MediaDownloadResult.NOT_MANAGED)
                this.Counters.IncrementMediaNotManaged();

        }




    }

}
