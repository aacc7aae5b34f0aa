namespace DriveExportLIB
{
    /// <summary>
    /// Log levels to use for event logs
    /// </summary>
    public enum LogLevel
    {
        /// <summary>
        /// Ordered by rising severity, so levels can be compared numerically.
        /// </summary>
        DEBUG = 0,
        INFOM = 1,
        WARNG = 2,
        ERROR = 3,
        FATAL = 4
    }
}
