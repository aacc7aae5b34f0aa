namespace DriveExportLIB
{
    /// <summary>
    /// Delegate used to notify progress event for each item processed during export execution
    /// </summary>
    /// <param name="item">Processed item</param>
    public delegate void LogExportedItem(ExportedItem item);
}
