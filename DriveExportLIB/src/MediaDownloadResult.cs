namespace DriveExportLIB
{
    /// <summary>
    /// Describe the result of download operation
    /// </summary>
    public enum MediaDownloadResult
    {
        /// <summary>
        /// UNDEFINED is zero, so it is the default for an unset value.
        /// </summary>
        UNDEFINED = 0,
        OK = 1,
        SKIP = 2,
        ERROR = 3,
        /// <summary>
        /// The content has been downloaded but it will be managed later
        /// </summary>
        NOT_MANAGED = 4
    }
}
