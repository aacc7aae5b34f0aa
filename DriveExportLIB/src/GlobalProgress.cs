namespace DriveExportLIB
{
    /// <summary>
    /// Delegate used to notify global progress event during export execution
    /// </summary>
    /// <param name="stepNumber">Progress step number</param>
    /// <param name="processedItems">Number of items processed on current step</param>
    /// <param name="totalItems">Number of items foreseen for current step</param>
    /// <param name="message">Information message</param>
    public delegate void GlobalProgress(int stepNumber, int processedItems, int totalItems, string message);
}
