namespace DriveExportLIB
{
    /// <summary>
    /// Delegate used to notify a log event during export execution.
    /// Log events are used to display the main progress operations of each specific user export
    /// </summary>
    /// <param name="level">Log level</param>
    /// <param name="userName">User domain principal name</param>
    /// <param name="message">Log message</param>
    public delegate void Log(LogLevel level, string userName, string message);
}
