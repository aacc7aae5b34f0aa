using Google.Apis.Drive.v3;
using Google.Apis.Drive.v3.Data;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace DriveExportLIB
{
    /// <summary>
    /// Searching upward for parent's folders, if missing, try to add them so that possible orphans will be correctly some folder
    /// </summary>
    internal class TryToAddMissingFolder
    {
        public static void Execute(List<File> googleItems, String googleRootID, DriveService driveService, Counters counters, Log Log, String logUsername, out String feedbackinfo)
        {
            // add to log
            if (Log != null) Log(LogLevel.INFOM, logUsername, "TryToAddMissingFolders");

            // info
            var apicalls = 0;
            var start = DateTime.UtcNow;

            // *****************************************************************
            // Add missing folders
            // *****************************************************************

            // Build a temporary index to speedup checkings
            var tempItemIDsIndex = new HashSet<String>(googleItems.Select(file => file.Id));

            // build LinkedList, searching for elements having parents not in list (it halts at the flist because a root folder has no parents))....
            var cur = new LinkedList<File>(googleItems.Where(item => item.Parents != null && item.Parents.Count > 0 && item.Parents[0] != googleRootID && !tempItemIDsIndex.Contains(item.Parents[0])));

            // now ask for every parent and add if missing
            while (cur.Count > 0)
            {
                // Fetched parents are pushed to the head, so each chain is climbed up to the root
                // or a known folder before the next starting item is taken.
                var child = cur.First();
                cur.RemoveFirst();
                try
                {
                    // get parent
                    var parent = child.Parents[0];
                    // An earlier item in the queue may already have fetched this parent, so it is
                    // checked again before spending an API call.
                    if (!tempItemIDsIndex.Contains(parent))
                    {
                        apicalls++;
                        var getRequest = driveService.Files.Get(parent); // we can always use Drive GAPI for a single specific file
                        getRequest.Fields = "id, name, ownedByMe, parents, mimeType, modifiedTime, size, md5Checksum";

                        // execute and add folder to the googleItems list and the temporary index
                        File parentItem = null;
                        // Counted before the request runs, so failed lookups are counted as calls
                        // too.
                        counters.IncrementGAPICalls();
                        Exporter.PL.Execute(() =>
                        {
                            parentItem = getRequest.Execute();
                        });
                        googleItems.Add(parentItem);
                        tempItemIDsIndex.Add(parentItem.Id);

                        // last check and recursive addition to the linked list
                        if (parentItem.Parents != null)
                            if (parentItem.Parents[0] != googleRootID && !tempItemIDsIndex.Contains(parentItem.Parents[0]))
                                cur.AddFirst(parentItem);
                    }
                }
                catch (Exception e)
                {
                    // A failed lookup is only logged. The walk goes on with the next queued item,
                    // and that chain stays without its missing folders.
                    if (Log != null) Log(LogLevel.ERROR, logUsername, "Exception: " + e.Message);
                }
            }

            // Reads, for example, "TryToAddMissingFolder - APIcalls=3 Elapsed=1.25".
            feedbackinfo = "TryToAddMissingFolder - APIcalls=" + apicalls + " Elapsed=" + DateTime.UtcNow.Subtract(start).TotalSeconds.ToString("0.00");
        }
    }
}
