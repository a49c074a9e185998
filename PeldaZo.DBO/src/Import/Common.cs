namespace PeldaZo.DBO.Import
{
    /// <summary>
    /// Represents the result of a cancel event during import.
    /// </summary>
    public enum CancelResult
    {
        /// <summary>
        /// Continue keeps going, Stop and Cancel both end the import.
        /// </summary>
        Continue, Stop, Cancel
    };

    // Represents a callback method used during an import operation (so the caller knows how far along the import is)
    // int currentItemNumber - the number of items that have been processed in this operation
    // return value - Whether or not to continue

    /// <summary>
    /// Asks whether or not an Import operation continue or cancel.
    /// </summary>
    /// <param name="currentItemNumber"></param>
    /// <returns></returns>
    public delegate CancelResult ProgressCallback(int currentItemNumber);
}
