namespace DriveExportLIB
{
    /// <summary>
    /// Define the export action to perform for a specific Google file
    /// </summary>
    public enum ExportAction
    {
        /// <summary>
        /// Google file is not downloaded
        /// </summary>
        IGNORE = 0,
        /// <summary>
        /// Google file is exported
        /// </summary>
        EXPORT = 1,
        /// <summary>
        /// Google file is downloaded and <b>not</b> exported
        /// </summary>
        DOWNLOAD = 2
    }
}
