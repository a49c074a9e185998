using System;
using System.Linq;

namespace PeldaZo.DBO
{
    /// <summary>
    /// Represents the different types of results that an export operation may yield
    /// </summary>
    public enum ExportResult
    {
        /// <summary>
        /// Pending is a result value alongside the terminal ones; NotifyExportFinished may return a
        /// different result than it was given.
        /// </summary>
        Finished,
        Cancelled,
        Error,
        Pending,
        // Other names of the values above, used by the export providers and the progress dialog.
        Success = Finished,
        Cancel = Cancelled,
        FatalError = Error,
        Failure = Error,
        ErrorSaving = Error
    }

    /// <summary>
    /// Levels for the Action&lt;int, string&gt; loggers of the data object factories (1 = error
    /// up to 5 = most verbose).
    /// </summary>
    public enum SeverityType
    {
        Debug = 5
    }

    /// <summary>
    /// Represents an object that exports data from some source.  This has the same flow control
    /// methods as the DBOVistor class.
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public interface IExportProvider<T>
    {
        /// <summary>
        /// Called when an export operation has started.
        /// </summary>
        /// <param name="op"></param>
        void NotifyExportStarted(ExportOperation op);

        /// <summary>
        /// Processes (exports) an item.  The result is moved to the file system or buffered.
        /// If this fails, it may cause processing to terminate based on the exception policy.
        /// If the method returns true, then properties of the dataItem may have changed and need to be cached
        /// </summary>
        /// <param name="dataItem"></param>
        bool ProcessExportedItem(ExportOperation op, T dataItem);

        /// <summary>
        /// Called when an export operation has concluded.
        /// </summary>
        /// <param name="op"></param>
        /// <param name="result"></param>
        ExportResult NotifyExportFinished(ExportOperation op, ExportResult result);
    }

    /// <summary>
    /// Represents an object with an ID
    /// </summary>
    public interface IDBObject : IComparable
    {
        /// <summary>
        /// Settable so a store can assign the id after creation.
        /// </summary>
        IComparable UniqueId { get; set; }

        bool IsComplete { get; }

        /// <summary>
        /// Copies values from another object of the same kind into this one.
        /// </summary>
        void UpdateFrom(IDBObject dbobject);
    }
}
