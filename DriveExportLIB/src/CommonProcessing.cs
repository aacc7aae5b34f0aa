/*
 * Exports one drive (a user's own drive or a shared drive) into a local folder tree that mirrors
 * its folders. ExportDrive lists every non-trashed item page by page. It maps each Google folder
 * to a local path through the memoised, recursive ResolveFolderPath, and puts each file under its
 * first parent's path or under _orphans. Files are then handed one at a time to
 * SingleFileExporter, together with the GID2FileMap kept in the export folder. Counters must be
 * set before ExportDrive runs, because every API call increments it; the other delegate properties
 * are optional. After a complete run, local files and folders the run did not produce can be
 * recycled or deleted.
 */
using Google.Apis.Drive.v3;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using File = Google.Apis.Drive.v3.Data.File;

namespace DriveExportLIB
{
    /// <summary>
    /// Export of a drive's items (a user's drive or a team drive) to a local folder
    /// </summary>
    public abstract class CommonProcessing
    {
        /// <summary>
        /// Each Drive-native MIME type is paired with the format it is exported to and the local
        /// file extension. BigExportWorkAround reads the same table, so a type missing here has no
        /// export link to follow there either.
        /// </summary>
        public static readonly List<MimeTypeExportExtension> MimeTypeExportExtensionList = new List<MimeTypeExportExtension>()
        {
            new MimeTypeExportExtension() { ItemMimeType = MimeType.DriveDocument, ExportMimeType = MimeType.DOCX, FileExtension = "docx" },
            new MimeTypeExportExtension() { ItemMimeType = MimeType.DriveSpreadsheet, ExportMimeType = MimeType.XLSX, FileExtension = "xlsx" },
            new MimeTypeExportExtension() { ItemMimeType = MimeType.DrivePresentation, ExportMimeType = MimeType.PPTX, FileExtension = "pptx" },
            new MimeTypeExportExtension() { ItemMimeType = MimeType.DriveDrawing, ExportMimeType = MimeType.PNG, FileExtension = "png" },
            new MimeTypeExportExtension() { ItemMimeType = MimeType.DriveScript, ExportMimeType = MimeType.JSON, FileExtension = "json" }
        };

        /// <summary>
        /// The platform's invalid characters plus the Windows-reserved ones. Names therefore stay
        /// usable on Windows even when the platform list is shorter.
        /// </summary>
        private static readonly char[] _invalidFileNameChars = Path.GetInvalidFileNameChars().Union(new char[] { '<', '>', ':', '"', '/', '\\', '|', '?', '*' }).ToArray();

        public static string SanitizeFileName(string fileName)
        {
            // Each invalid or control character becomes '_', then surrounding blanks and trailing
            // dots are removed. Example: " a:b. " becomes " a_b. ", then "a_b." after Trim, then
            // "a_b". "..." ends up empty and is returned as "_".
            string ret = new string(fileName.Select(c => _invalidFileNameChars.Contains(c) || char.IsControl(c) ? '_' : c).ToArray()).Trim().TrimEnd('.');
            return ret.Length == 0 ? "_" : ret;
        }

        /// <summary>
        /// Saved in the drive's export root. It is seeded into exportedPaths so extra-file cleanup
        /// never removes it.
        /// </summary>
        private const string FILEMAP_NAME = "_GID2FileMap.xml";
        private const string ORPHANS_FOLDER = "_orphans";
        private const string RECYCLE_FOLDER = "_recycle";

        protected DriveExportConfig _cfg;
        protected CancellationToken _cancellationToken;

        public Counters Counters { get; set; }
        public Log Log { get; set; }
        public LogExportedItem LogExportedItem { get; set; }
        public UserProgress UserProgress { get; set; }

        protected CommonProcessing(DriveExportConfig cfg, CancellationToken cancellationToken)
        {
            _cfg = cfg;
            _cancellationToken = cancellationToken;
        }

        protected void DoLog(LogLevel level, string userName, string message)
        {
            // Logging is optional; with no Log delegate, messages are dropped.
            if (Log != null)
            {
                Log(level, userName, message);
            }
        }

        /// <summary>
        /// Export the items of a drive, acting as account, into folder. driveId is null for the account's own drive.
        /// allowedItems is the number of documents that may be exported (-1 = no limit).
        /// Returns the number of documents processed.
        /// </summary>
        protected int ExportDrive(ProcessItem processItem, string logName, string account, string driveId, string folder, int allowedItems)
        {
            // The number of documents handed to SingleFileExporter. It is also returned when an
            // exception ends the run partway.
            int processed = 0;
            try
            {
                DriveService service = GoogleServices.GetDriveService(account, _cfg);
                // On a user's drive, the real ID behind the alias "root" is fetched so that parent
                // IDs can be compared with it. For a shared drive, the drive ID itself is used as
                // the root ID.
                string rootId = driveId ?? GoogleServices.Execute(Counters, () => service.Files.Get("root").Execute()).Id;

                List<File> items = ListItems(service, driveId);
                if (driveId == null)
                {
                    // Only items the user owns are kept. When ManageExternalItems is on, items
                    // whose owner is outside DomainName are kept too. Removing an item here can
                    // also remove a folder that other items name as parent, which then makes those
                    // items orphans below.
                    items = items.Where(x => x.OwnedByMe == true || (_cfg.ManageExternalItems && !IsOwnedInDomain(x))).ToList();
                }
                DoLog(LogLevel.INFOM, logName, "Items listed: " + items.Count);

                if (!_cfg.ProcessMyFoldersOnly && _cfg.RebuildMissingFolders)
                {
                    TryToAddMissingFolder.Execute(items, rootId, service, Counters, Log, logName, out string feedback);
                    DoLog(LogLevel.INFOM, logName, feedback);
                }

                // local folder of each google folder
                Dictionary<string, File> folders = items.Where(x => x.MimeType == MimeType.DriveFolder).GroupBy(x => x.Id).ToDictionary(x => x.Key, x => x.First());
                // Memo from Google folder ID to local path. A null value marks a folder that sits
                // on a loop, lies below one that failed, or whose path was too long. Files whose
                // parent maps to null are skipped.
                Dictionary<string, string> folderPaths = new Dictionary<string, string>();
                // IDs of folders whose chain of parents never reaches the root, directly or
                // through an orphaned ancestor.
                HashSet<string> orphans = new HashSet<string>();
                List<File> files = items.Where(x => x.MimeType != MimeType.DriveFolder).ToList();

                Directory.CreateDirectory(folder);
                foreach (File f in folders.Values)
                {
                    string path = ResolveFolderPath(f, rootId, folder, folders, folderPaths, orphans);
                    // With ProcessMyFoldersOnly, orphaned folders are resolved but no local
                    // directory is created for them.
                    if (path == null || (_cfg.ProcessMyFoldersOnly && orphans.Contains(f.Id))) continue;
                    try
                    {
                        Directory.CreateDirectory(path);
                    }
                    catch (PathTooLongException ex)
                    {
                        // StopOnTooLongPathErrors ends the whole drive through the
                        // MyPathTooLongException handler. Otherwise the folder is marked null so
                        // the files directly in it are skipped.
                        if (_cfg.StopOnTooLongPathErrors) throw new MyPathTooLongException($"The specified path is too long [{path}]", ex, path);
                        DoLog(LogLevel.ERROR, logName, $"The specified path is too long [{path}]");
                        folderPaths[f.Id] = null;
                    }
                }
                processItem.Statistics_FolderCountFiltered = folderPaths.Count(x => x.Value != null && !(_cfg.ProcessMyFoldersOnly && orphans.Contains(x.Key)));

                // local folder of each file
                List<Tuple<File, string, bool>> toExport = new List<Tuple<File, string, bool>>();
                foreach (File f in files)
                {
                    // Only the first parent counts; an item with several parents is exported once.
                    string parentId = f.Parents != null && f.Parents.Count > 0 ? f.Parents[0] : null;
                    // A file is an orphan when it has no parent, or when its parent is neither the
                    // root nor a listed, non-orphan folder. An example is a parent folder removed
                    // by the ownership filter above.
                    bool orphan = parentId == null || (parentId != rootId && (!folders.ContainsKey(parentId) || orphans.Contains(parentId)));
                    // A file whose parent folder is not listed goes flat into _orphans. A file in
                    // an orphaned but listed folder keeps that folder's path under _orphans.
                    string path = parentId == rootId ? folder
                        : parentId != null && folders.ContainsKey(parentId) ? ResolveFolderPath(folders[parentId], rootId, folder, folders, folderPaths, orphans)
                        : Path.Combine(folder, ORPHANS_FOLDER);
                    if (orphan && _cfg.ProcessMyFoldersOnly)
                    {
                        DoLog(LogLevel.DEBUG, logName, "Orphan skipped: " + f.Name);
                        continue;
                    }
                    if (path == null) continue;
                    // _orphans is not created by the folder pass when no folder is orphaned, so it
                    // is created here on demand.
                    if (orphan) Directory.CreateDirectory(path);
                    toExport.Add(Tuple.Create(f, path, orphan));
                }
                processItem.Statistics_DocCountFiltered = toExport.Count;

                // export the files
                string fileMapName = Path.Combine(folder, FILEMAP_NAME);
                GID2FileMap fileMap = GID2FileMap.LoadFromFile(fileMapName);
                SingleFileExporter sfe = new SingleFileExporter(service, logName, fileMap, _cfg, _cancellationToken) { Log = this.Log, Counters = this.Counters };
                // Compared case-insensitively, matching Windows paths, because the cleanup below
                // compares these paths against what is on disk.
                HashSet<string> exportedPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { fileMapName };
                bool completed = true;
                foreach (var item in toExport)
                {
                    // Stops on cancellation, or once allowedItems documents are done. A stopped
                    // run leaves completed false, which skips extra-file deletion.
                    if (_cancellationToken.IsCancellationRequested || (allowedItems >= 0 && processed >= allowedItems))
                    {
                        completed = false;
                        break;
                    }
                    ExportedItem exported = sfe.Process(item.Item1, item.Item2);
                    exported.IsOrphaned = item.Item3;
                    processed++;
                    if (LogExportedItem != null) LogExportedItem(exported);
                    UpdateStatistics(processItem, exported.Result);
                    // NOT_MANAGED results are not recorded, so a local file at that path is
                    // treated as extra by the cleanup.
                    if (exported.Result != MediaDownloadResult.NOT_MANAGED) exportedPaths.Add(Path.Combine(item.Item2, exported.LocalFileName));
                    if (UserProgress != null) UserProgress(logName, processed, toExport.Count);
                }

                // Runs before the status is decided, so the map is saved even after cancellation
                // or the quota stop.
                fileMap.CleanUpAndSaveToFile(fileMapName);

                // The quota case needs the loop to break while items remain. Example: allowedItems
                // 50 with 80 documents stops at 50 and gives OverQuota. Exactly 50 documents lets
                // the loop finish normally, and the drive is Processed.
                if (!completed && allowedItems >= 0 && processed >= allowedItems)
                {
                    processItem.Status = ProcessItemStatus.OverQuota;
                    processItem.ErrorDetails = $"Over the team drive documents quota: {toExport.Count} documents, {allowedItems} allowed";
                    DoLog(LogLevel.WARNG, logName, processItem.ErrorDetails);
                }
                else if (!completed)
                {
                    processItem.Status = ProcessItemStatus.Aborted;
                }
                else
                {
                    if (_cfg.DeleteExtraFiles > 0)
                    {
                        // Kept folders are the parents of every exported file plus every resolved
                        // folder path, so Google folders with no files also survive cleanup.
                        HashSet<string> exportedFolders = new HashSet<string>(exportedPaths.Select(Path.GetDirectoryName).Concat(folderPaths.Values.Where(x => x != null)), StringComparer.OrdinalIgnoreCase);
                        DeleteExtraFiles(logName, folder, exportedPaths, exportedFolders);
                    }
                    processItem.Status = ProcessItemStatus.Processed;
                }
            }
            catch (MyPathTooLongException ex)
            {
                DoLog(LogLevel.ERROR, logName, ex.Message);
                processItem.Status = ProcessItemStatus.Exception_FolderTooLongPath;
                processItem.ErrorDetails = ex.Message;
            }
            catch (Exception ex)
            {
                DoLog(LogLevel.ERROR, logName, "Exception: " + ex.GetBaseException().Message);
                // The full exception text, with stack trace, is logged only in DebugMode.
                if (_cfg.DebugMode) DoLog(LogLevel.ERROR, logName, "Exception details: " + ex.ToString());
                processItem.Status = ProcessItemStatus.Exception_Generic;
                processItem.ErrorDetails = ex.GetBaseException().Message;
            }
            return processed;
        }

        private bool IsOwnedInDomain(File f)
        {
            string owner = f.Owners != null && f.Owners.Count > 0 ? f.Owners[0].EmailAddress : null;
            return owner == null || owner.EndsWith("@" + _cfg.DomainName, StringComparison.OrdinalIgnoreCase);
        }

        private List<File> ListItems(DriveService service, string driveId)
        {
            List<File> items = new List<File>();
            string pageToken = null;
            do
            {
                var req = service.Files.List();
                req.Q = "trashed = false";
                // Pages of up to 1000 items, with fields limited to what filtering, placing and
                // exporting use.
                req.PageSize = 1000;
                req.PageToken = pageToken;
                req.Fields = "nextPageToken, files(id, name, mimeType, parents, modifiedTime, size, md5Checksum, ownedByMe, owners(emailAddress))";
                if (driveId != null)
                {
                    // Shared-drive listing needs the drive corpus plus both all-drives flags;
                    // without them, items from that drive are not returned.
                    req.Corpora = "drive";
                    req.DriveId = driveId;
                    req.IncludeItemsFromAllDrives = true;
                    req.SupportsAllDrives = true;
                }
                var page = GoogleServices.Execute(Counters, () => req.Execute());
                items.AddRange(page.Files);
                pageToken = page.NextPageToken;
            } while (pageToken != null && !_cancellationToken.IsCancellationRequested);
            return items;
        }

        // path of a folder, under its parents up to the root, or under the orphans folder when they don't lead there
        private string ResolveFolderPath(File f, string rootId, string folder, Dictionary<string, File> folders, Dictionary<string, string> folderPaths, HashSet<string> orphans)
        {
            // Memoised: each folder is resolved once, however many children ask for it.
            if (folderPaths.ContainsKey(f.Id)) return folderPaths[f.Id];
            // Marking the folder null before recursing breaks cycles. Trace for A→B→A: A is set
            // null and recursion reaches B. B's parent A returns null, so B gets null, and then A
            // gets null. Both fail instead of recursing forever.
            folderPaths[f.Id] = null; // guards against loops
            // Trimmed again after cutting to MaxFoldernameLength, because the cut can leave a
            // trailing space.
            string name = SanitizeFileName(f.Name).Left(_cfg.MaxFoldernameLength).Trim();
            string parentId = f.Parents != null && f.Parents.Count > 0 ? f.Parents[0] : null;
            string path;
            if (parentId == rootId)
            {
                path = Path.Combine(folder, name);
            }
            else if (parentId != null && folders.ContainsKey(parentId))
            {
                string parentPath = ResolveFolderPath(folders[parentId], rootId, folder, folders, folderPaths, orphans);
                path = parentPath == null ? null : Path.Combine(parentPath, name);
                // Orphan status passes down to every descendant of an orphaned folder.
                if (orphans.Contains(parentId)) orphans.Add(f.Id);
            }
            else
            {
                // A folder whose parent is missing from the list becomes a direct child of
                // _orphans.
                path = Path.Combine(folder, ORPHANS_FOLDER, name);
                orphans.Add(f.Id);
            }
            folderPaths[f.Id] = path;
            return path;
        }

        private void UpdateStatistics(ProcessItem processItem, MediaDownloadResult result)
        {
            if (result == MediaDownloadResult.OK) processItem.Statistics_DownloadOK++;
            if (result == MediaDownloadResult.NOT_MANAGED) processItem.Statistics_DownloadNOTMANAGED++;
            if (result == MediaDownloadResult.SKIP) processItem.Statistics_DownloadSKIP++;
            if (result == MediaDownloadResult.ERROR) processItem.Statistics_DownloadERROR++;
        }

        // local files and folders that the run didn't export: 1 = recycle, 2 = delete
        private void DeleteExtraFiles(string logName, string folder, HashSet<string> exportedPaths, HashSet<string> exportedFolders)
        {
            // The recycle bin sits under OutputFolder, not under the drive's folder, with one
            // timestamped subfolder per cleanup.
            string recycleFolder = Path.Combine(_cfg.OutputFolder, RECYCLE_FOLDER, DateTime.Now.ToString("yyyyMMdd_HHmmss"));
            Func<string, string> recyclePath = (path) => Path.Combine(recycleFolder, path.Substring(_cfg.OutputFolder.TrimEnd(Path.DirectorySeparatorChar).Length + 1));

            // Shortest paths first, so a parent is handled before its children. Once the parent is
            // moved or deleted, the Exists check skips its children.
            foreach (string dir in Directory.GetDirectories(folder, "*", SearchOption.AllDirectories).OrderBy(x => x.Length))
            {
                // A folder is kept if it was exported or if it contains an exported folder.
                if (!Directory.Exists(dir) || exportedFolders.Contains(dir) || exportedFolders.Any(x => x.StartsWith(dir + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))) continue;

                // Counted before removal so that the total reflects the files in the folder.
                int count = FSUtility.CountAllFiles(dir);
                DoLog(LogLevel.INFOM, logName, "Extra folder " + (_cfg.DeleteExtraFiles == 1 ? "recycled" : "deleted") + ": " + dir);
                if (_cfg.DeleteExtraFiles == 1)
                    FSUtility.MoveMergeDirectory(dir, recyclePath(dir));
                else
                    FSUtility.DeleteDirectoryWithRetries(dir, true);
                Counters.AddToDeletedExtraFiles(count);
            }

            // Listed after the folder pass, so files inside removed folders are no longer found
            // here.
            foreach (string file in Directory.GetFiles(folder, "*", SearchOption.AllDirectories))
            {
                if (exportedPaths.Contains(file)) continue;

                DoLog(LogLevel.INFOM, logName, "Extra file " + (_cfg.DeleteExtraFiles == 1 ? "recycled" : "deleted") + ": " + file);
                if (_cfg.DeleteExtraFiles == 1)
                {
                    // Recycling copies the file, overwriting any earlier copy; the original is
                    // then deleted in both modes.
                    Directory.CreateDirectory(Path.GetDirectoryName(recyclePath(file)));
                    System.IO.File.Copy(file, recyclePath(file), true);
                }
                XRetry.Exec(() => System.IO.File.Delete(file));
                Counters.AddToDeletedExtraFiles(1);
            }
        }
    }
}
