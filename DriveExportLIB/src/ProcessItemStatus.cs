namespace DriveExportLIB
{

    /// <summary>
    /// Status of a processed file, folder or shared drive
    /// </summary>
    public enum ProcessItemStatus
    {
        /// <summary>
        /// Item has been listed but it is still not processed
        /// </summary>
        ToBeProcessed,
        /// <summary>
        /// Item has been processed
        /// </summary>
        Processed,
        /// <summary>
        /// Item have not been processed successfully but could be processed during next export run.
        /// Applies to max retry exceeded, different permission checksum for shared drive, failed access to shared drive permissions.
        /// </summary>
        Suspended,
        /// <summary>
        /// Item have been excluded by filter
        /// </summary>
        Excluded,
        /// <summary>
        /// item did not satisfy export condition criteria
        /// </summary>
        NoFilterMatch,
        /// <summary>
        /// Unexpected error during process of this item
        /// </summary>
        Exception_Generic,
        /// <summary>
        /// Path too long to be handled
        /// </summary>
        Exception_FolderTooLongPath,
        /// <summary>
        /// Google API quota has been reached
        /// </summary>
        OverQuota,
        /// <summary>
        /// Values are implicit, counted from 0 in declaration order, so Aborted is 8. Inserting or
        /// reordering members changes the number of every later member and of any cast or numeric
        /// comparison.
        /// </summary>
        Aborted
    }

}
