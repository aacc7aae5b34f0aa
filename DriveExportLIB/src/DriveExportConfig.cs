using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;

namespace DriveExportLIB
{
    /// <summary>
    /// Settings read from and written to the XML config file by XmlSerializer.
    /// </summary>
    public class DriveExportConfig
    {
        // *********************************************************************
        // License
        // *********************************************************************
        public string LicenseFile { get; set; }
        /// <summary>
        /// XmlIgnore properties are never read from or written to the XML file, so they stay at
        /// their defaults unless set in code.
        /// </summary>
        [XmlIgnore] public String LicenseCode { get; set; }
        [XmlIgnore] public Int32 TelemetryLevel { get; set; }   // 0=  No Telemetry, 1= telemetry
        [XmlIgnore] public Boolean IsPaid { get; set; }
        [XmlIgnore] public String DomainName { get; set; }
        [XmlIgnore] public Int32 MaxUsers { get; set; }
        [XmlIgnore] public Int32 TeamDriveDocsQuota { get; set; }

        // *********************************************************************
        // Email
        // *********************************************************************
        public String DomainAdminEmail { get; set; }

        // *********************************************************************
        // Google Service Account
        // *********************************************************************
        public String GoogleServiceAccountEmail { get; set; }
        public String GoogleServiceAccountPKCS12FileName { get; set; }
        /// <summary>
        /// Static members are never serialized by XmlSerializer, so this text is not stored in the
        /// config file.
        /// </summary>
        public static String GoogleAcknowledgeAbuseConfirm = "ACTIVE - I understand and accept the risks of using it.";
        public String GoogleAcknowledgeAbuse { get; set; }

        // *********************************************************************
        // Main
        // *********************************************************************
        public string OutputFolder { get; set; }
        public string LogFolder { get; set; }

        public Boolean OverwriteLogs { get; set; }

        // Filters
        public String UserFilter { get; set; }

        public String UserFilterRegEx { get; set; }

        public String OrgUnitsProcessList { get; set; }
        public String OrgUnitsSkipList { get; set; }



        // ********** For Upload in google drive **********

        public String UserListFileName { get; set; }

        public String SkipUserListFileName { get; set; }

        public String TeamDriveListFileName { get; set; }

        public String SkipTeamDriveListFileName { get; set; }     

        // *********************************************************************

        public String GroupFilter { get; set; }

        public Boolean ManageExternalItems { get; set; }

        public Int32 DegreeOfParallelism { get; set; }





        /// <summary>
        /// 0=nothing 1=recycle, 2=definitely
        /// </summary>
        public Int32 DeleteExtraFiles { get; set; }

        public Int32 MaxFilenameLength { get; set; }

        public Int32 MaxFoldernameLength { get; set; }

        public Boolean RemoveDomainFromFolderName { get; set; }



        public Boolean SkipTeamDrives { get; set; }

        public Boolean SkipUserDrives { get; set; }

        public Boolean ProcessSuspendedUsers { get; set; }



        public Boolean ActivateWA1 { get; set; }

        public Boolean StopOnTooLongPathErrors { get; set; }



        /// <summary>
        /// only if SkipUserDrives is false, by default is false
        /// </summary>
        public Boolean ProcessMyFoldersOnly { get; set; }

        /// <summary>
        /// only if ProcessMyFoldersOnly is false, by default is false
        /// </summary>
        public Boolean RebuildMissingFolders { get; set; }

        /// <summary>
        /// by default is false
        /// </summary>
        public Boolean ActivateMD5Check { get; set; }

        /// <summary>
        /// Google will stop processing if limit is reached, by default is 8
        /// </summary>
        public Int32 GoogleAPILimit { get; set; }

        /// <summary>
        /// Higher performance here could speed up with error 403 Too Many request, by default is 20
        /// </summary>
        public Int32 GoogleAPIMaxParallelism { get; set; }

        /// <summary>
        /// Go back to the old API and procedures
        /// </summary>
        public Boolean RevertToOldAPI { get; set; }

        /// <summary>
        /// Go back to the old TD collect procedures
        /// </summary>
        public Boolean RevertToOldTDCollect { get; set; }

        /// <summary>
        /// should the report be sent by email using the smtp settings provided below
        /// </summary>
        public Boolean SendReportEmail { get; set; }

        /// <summary>
        /// smtp server address to use for authenticated mail server
        /// </summary>
        public String SMTPServer { get; set; }

        /// <summary>
        /// smtp server port to use for authenticated mail server
        /// </summary>
        public Int32 SMTPPort { get; set; }

        /// <summary>
        /// smtp server enable SSL for authentication, default false
        /// </summary>
        public Boolean SMTPEnableSSL { get; set; }

        /// <summary>
        /// smtp server username for authentication
        /// </summary>
        public String SMTPUsername { get; set; }

        /// <summary>
        /// smtp server password for authentication
        /// </summary>
        public String SMTPPassword { get; set; }

        /// <summary>
        /// enable or disable encryption of the smtp password
        /// </summary>
        public Boolean SMTPPasswordEncrypt { get; set; }

        /// <summary>
        /// who to send this email from. if left empty defaults to admin.email inserted above
        /// </summary>
        public String EmailFromAddress { get; set; }

        /// <summary>
        /// destination email address(es) for the report. For multiple recipients separate with a space, comma or semicolon
        /// </summary>
        public String EmailToAddresses { get; set; }

        public Boolean DebugMode { get; set; }

        /// <summary>
        /// Dump log to console
        /// </summary>
        public Boolean DumpLogToConsole { get; set; }


        // New Config
        public String CustomExtensionPrefixForDocuments { get; set; }




        // *********************************************************************

        // Call when DriveExportConfig object has been read from config xml file
        public void CheckAndApplyDefaultValues()
        {
            // Any zero or negative value read from XML is treated as unset and replaced. For
            // example, a missing MaxFilenameLength deserializes as 0 and becomes 50.
            // DeleteExtraFiles and SMTPPort get no default here.
            if (MaxFilenameLength <= 0)
                MaxFilenameLength = 50;
            
            if (MaxFoldernameLength <= 0)
                MaxFoldernameLength = 30;

            // Google Transactions parallelism
            if (GoogleAPILimit <= 0)
                GoogleAPILimit = 8;

            // Maximum parallelism level
            if (GoogleAPIMaxParallelism <= 0)
                GoogleAPIMaxParallelism = 20;

            // Working threads parallelism 
            if (DegreeOfParallelism <= 0)
                DegreeOfParallelism = 1;
        }

        // *********************************************************************

        // Call before saving config
        public void ProtectData()
        {
            // Encrypt sensible data
            if (!string.IsNullOrEmpty(SMTPPassword) && SMTPPasswordEncrypt)
                SMTPPassword = DPAPIWrapper.ProtectData(SMTPPassword);
        }

        // *********************************************************************

        // Call after DriveExportConfig has has been readk from config xml file
        public void UnprotectData()
        {
            // Decrypt sensible data
            if (!string.IsNullOrEmpty(SMTPPassword) && SMTPPasswordEncrypt)
            {
                // Skipped when SMTPPasswordEncrypt is false, so a plaintext password in the file
                // is used as is. A file encrypted by another Windows user or machine fails here.
                try
                {
                    SMTPPassword = DPAPIWrapper.UnprotectData(SMTPPassword);
                }
                catch (Exception e)
                {
                    // Wraps any DPAPI or Base64 failure, keeping the cause as the inner exception.
                    throw new ApplicationException("SMTP password cannot be decrypted", e);
                }
            }
        }


        // *********************************************************************

        public List<string> DumpToStringList(bool skipSensitiveInfo)
        {

            // **********************************************************************
            // build data list
            // **********************************************************************

            var data = new List<String[]>();

            data.Add(new String[] { "DomainName", DomainName });
            data.Add(new String[] { "LicenseCode", LicenseCode });
            data.Add(new String[] { "LicenseFile", LicenseFile });
            data.Add(new String[] { "MaxUsers", MaxUsers.ToString() });
            if (!skipSensitiveInfo) data.Add(new String[] { "DomainAdminEmail", DomainAdminEmail });
            if (!skipSensitiveInfo) data.Add(new String[] { "GSvcAccEmail", GoogleServiceAccountEmail });
            if (!skipSensitiveInfo) data.Add(new String[] { "GSvcAccPKCS12", GoogleServiceAccountPKCS12FileName });
            data.Add(new String[] { "OutputFolder", OutputFolder });
            data.Add(new String[] { "LogFolder", LogFolder });
            data.Add(new String[] { "DumpLogToConsole", DumpLogToConsole.ToString() });
            data.Add(new String[] { "ManageExternalItems", ManageExternalItems.ToString() });
            data.Add(new String[] { "MaxFilenameLength", MaxFilenameLength.ToString() });
            data.Add(new String[] { "MaxFoldernameLength", MaxFoldernameLength.ToString() });
            data.Add(new String[] { "RemoveDomainFromFolderName", RemoveDomainFromFolderName.ToString() });
            data.Add(new String[] { "GroupFilter", GroupFilter });
            data.Add(new String[] { "SkipTeamDrives", SkipTeamDrives.ToString() });
            data.Add(new String[] { "SkipUserDrives", SkipUserDrives.ToString() });
            data.Add(new String[] { "UserListFileName", UserListFileName });
            data.Add(new String[] { "TeamDriveListFileName", TeamDriveListFileName });
            data.Add(new String[] { "SkipUserListFileName", SkipUserListFileName });
            data.Add(new String[] { "SkipTeamDriveListFileName", SkipTeamDriveListFileName });
            data.Add(new String[] { "ActivateWA1", ActivateWA1.ToString() });
            data.Add(new String[] { "ActivateMD5Check", ActivateMD5Check.ToString() });
            data.Add(new String[] { "GoogleAcknowledgeAbuse", GoogleAcknowledgeAbuse });
            data.Add(new String[] { "SendReportEmail", SendReportEmail.ToString() });

            // Both flags are listed only when at least one of them is true.
            if ((ProcessMyFoldersOnly) || (RebuildMissingFolders))
            {
                data.Add(new String[] { "ProcessMyFoldersOnly", ProcessMyFoldersOnly.ToString() });
                data.Add(new String[] { "RebuildMissingFolders", RebuildMissingFolders.ToString() });
            }

            data.Add(new String[] { "DegreeOfParallelism", DegreeOfParallelism.ToString() });
            data.Add(new String[] { "DeleteExtraFiles", DeleteExtraFiles.ToString() });
            data.Add(new String[] { "RevertToOldAPI", RevertToOldAPI.ToString() });
            data.Add(new String[] { "RevertToOldTDCollect", RevertToOldTDCollect.ToString() });





            // calculate padding
            var maxLen = data.Max(x => x[0].Length);

            // apply padding
            var ret = new List<string>();
            ret.Add(new string('-', 60));
            ret.Add("CONFIG");
            ret.AddRange(data.Select(x => x[0].PadRight(maxLen) + " : " + x[1]));
            ret.Add(new string('-', 60));

            // return
            return ret;
        }

    }
}
