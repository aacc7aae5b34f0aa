namespace DriveExportLIB
{
    /// <summary>
    /// Delegate
    /// </summary>
    /// <param name="userName">User domain principal name</param>
    /// <param name="processedDocs">Number of items already handled during current user export</param>
    /// <param name="totalDocs">Total number of item to be handled by current user export</param>
    public delegate void UserProgress(string userName, int processedDocs, int totalDocs);
}
