/*
 * Builds an HTML run report from an embedded template resource by replacing text. The constructor
 * does all the work through CreateHtml, so Html is complete once the object exists and SaveToFile
 * only writes it out. Single ###NAME### tokens get HTML-encoded values. Repeating sections sit
 * between <!--...START###--> and <!--...END###--> markers: the fragment between them serves as a
 * row template, is copied once per entry, and the filled copies replace the original. The template
 * must contain each marker with START before END, or Substring throws.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;

namespace DriveExportLIB
{

    public class ReportBuilder
    {
        private string _html;

        public string Html { get { return _html; } }

       

        public ReportBuilder(DriveExportConfig cfg, string appVersion, DateTime startDT, DateTime endDT, Counters counters, List<ProcessItem> processedItemList, ExitCode exitCode)
        {
            this.CreateHtml(cfg, appVersion, startDT, endDT, counters, processedItemList, exitCode);
        }

        public void SaveToFile(string fileName)
        {
            System.IO.File.WriteAllText(fileName, _html);
        }

        private void CreateHtml(DriveExportConfig cfg, string appVersion, DateTime startDT, DateTime endDT, Counters counters, List<ProcessItem> processedItemList, ExitCode exitCode)
        {
            _html = DriveExportLIB.Properties.Resources.Report_Template;

            // Every value passes through WebUtility.HtmlEncode, so a domain such as "R&D" appears
            // as "R&amp;D".
            this.Replace("###DOMAIN###", cfg.DomainName);
            this.Replace("###VERSION###", appVersion);
            this.Replace("###STARTDT###", startDT.ToString());
            this.Replace("###ENDDT###", endDT.ToString());
            // Shows the numeric exit code, then " - ", then its description.
            this.Replace("###RESULT###", ((int)exitCode).ToString() + " - " + ExitCodeDescription.Get(exitCode));
            this.Replace("###TOTALITEMS###", processedItemList.Count.ToString());
            // Items are counted by runtime type; TOTALITEMS includes both Users and MyTeamDrives.
            this.Replace("###TOTALUSERS###", processedItemList.Where(x => x is User).Count().ToString());
            this.Replace("###TOTALTEAMDRIVES###", processedItemList.Where(x => x is MyTeamDrive).Count().ToString());
            this.Replace("###USERPROCESSED###", counters.UserProcessed.ToString());
            this.Replace("###USERFATALERRORS###", counters.UserFatalError.ToString());
            this.Replace("###DOCUMENTPROCESSED###", counters.DocProcessed.ToString());
            this.Replace("###MEDIADOWNLOADBYTES###", counters.MediaDownloadByte.ToString());
            this.Replace("###DELETEEXTRAFILE###", counters.DeletedExtraFiles.ToString());
            


            //---- USERS STATISTICS ---
            Action<string, string, IEnumerable<ProcessItem>> SetUserStatistics = (startTag, endTag, subList) =>
             {
                 // The fragment starts at the START marker and stops just before the END marker.
                 // Replacing it therefore removes the START marker and leaves the END marker in
                 // the output.
                 string rowTemplateUserDetails = this.GetFragment(startTag, endTag);
                 // Groups items by Status and sorts by status name. Two items in one status and
                 // one in another give two rows, "StatusA: 2" and "StatusB: 1".
                 IEnumerable<Tuple<string, int>> q = subList.GroupBy(u => u.Status).Select(g => new Tuple<string, int>(g.Key.ToString(), g.Count()));
                 string pieceofhtml = string.Join(
                         Environment.NewLine,
                         q.ToList()
                         .OrderBy(x => x.Item1)
                         .Select(x => rowTemplateUserDetails
                                 .Replace("###STATUSKEY###", x.Item1 + ": ")
                                 .Replace("###STATUSVALUE###", x.Item2.ToString()))
                    );

                 // An empty list joins to an empty string, so the template row disappears from the
                 // output.
                 this._html = this._html.Replace(rowTemplateUserDetails, pieceofhtml);
             };

            SetUserStatistics("<!--###STATUSROWUSERS_START###-->", "<!--###STATUSROWUSERS_END###-->", processedItemList.Where(x => x is User));
            SetUserStatistics("<!--###STATUSROWTEAMDRIVES_START###-->", "<!--###STATUSROWTEAMDRIVES_END###-->", processedItemList.Where(x => x is MyTeamDrive));



            //---- USERS ---
            int idxStart = _html.IndexOf("<!--###USERTABLEROW_START###-->");
            int idxEnd = _html.IndexOf("<!--###USERTABLEROW_END###-->");
            // This uses the same START-inclusive, END-exclusive slice as GetFragment.
            string rowTemplate = _html.Substring(idxStart, idxEnd - idxStart);

            StringBuilder sb = new StringBuilder();
            foreach (ProcessItem item in processedItemList)
            {
                string line = rowTemplate;

                //Replace personal info (email or teamdrive name)
                string userNameorTeamDrive = null;
                string itemType = null;
                // Precondition: each item is a User or a MyTeamDrive; any other ProcessItem
                // subtype fails the cast in the else branch.
                if (item is User)
                {
                    userNameorTeamDrive = ((User)item).PrimaryEmail;
                    itemType = "User";
                }
                else //TeamDrive
                {
                    userNameorTeamDrive = ((MyTeamDrive)item).TeamDriveName;
                    itemType = "TeamDrive";
                }

                this.Replace(ref line, "###USERNAME###", userNameorTeamDrive);
                this.Replace(ref line, "###USERTYPE###", itemType);
                // Missing start or end times become empty cells.
                this.Replace(ref line, "###USERSTARTDT###", item.StartDT.HasValue ? item.StartDT.ToString() : "");
                this.Replace(ref line, "###USERENDDT###", item.EndDT.HasValue ? item.EndDT.ToString() : "");
                this.Replace(ref line, "###USERENDSTATUS###", item.Status.ToString());
                this.Replace(ref line, "###USERPROCESSEDDOCS###", item.Statistics_DocCountFiltered.ToString());
                this.Replace(ref line, "###USERPROCESSEDFOLDERS###", item.Statistics_FolderCountFiltered.ToString());
                this.Replace(ref line, "###USERDOWNLOADOK###", item.Statistics_DownloadOK.ToString());
                this.Replace(ref line, "###USERDOWNLOADNOTMANAGED###", item.Statistics_DownloadNOTMANAGED.ToString());
                this.Replace(ref line, "###USERDOWNLOADSKIP###", item.Statistics_DownloadSKIP.ToString());
                this.Replace(ref line, "###USERDOWNLOADERROR###", item.Statistics_DownloadERROR.ToString());
                // HtmlEncode returns null for null, and String.Replace with a null value removes
                // the placeholder, so an item without error details gets an empty cell.
                this.Replace(ref line, "###USERERRORDETAILS###", item.ErrorDetails);

                sb.AppendLine(line);
            }

            // The filled rows, one per line, replace the single template row.
            _html = _html.Replace(rowTemplate, sb.ToString());
        }

        //Get between markers
        private string GetFragment(string startMarker, string endMarker)
        {
            // Returns the text from the start marker up to, but not including, the end marker. It
            // assumes both markers exist in that order.
            int idxStart = _html.IndexOf(startMarker);
            int idxEnd = _html.IndexOf(endMarker);
            return _html.Substring(idxStart, idxEnd - idxStart);
        }

        //Replace values
        private void Replace(string placeHolder, string value)
        {
            // Works on the whole document; the ref overload below fills one copied row template
            // instead.
            _html = _html.Replace(placeHolder, WebUtility.HtmlEncode(value));
        }

        private void Replace(ref string pieceOfHtml, string placeHolder, string value)
        {
            pieceOfHtml = pieceOfHtml.Replace(placeHolder, WebUtility.HtmlEncode(value));
        }

    }
}
