using System;
using System.Collections.Generic;
using System.Threading;

namespace PeldaZo.DBO
{
    /// <summary>
    /// One export run: its date range, the number of items to export and named options.
    /// </summary>
    public class ExportOperation
    {
        private static int _lastOperationID;
        private readonly Dictionary<string, object> _options = new Dictionary<string, object>();

        private ExportOperation(int availableItemsCount)
        {
            this.OperationID = Interlocked.Increment(ref _lastOperationID);
            this.AvailableItemsCount = availableItemsCount;
        }

        /// <summary>
        /// Starts an operation; availableItemsCount is -1 when the items could not be counted.
        /// </summary>
        public static ExportOperation Create(int availableItemsCount)
        {
            return new ExportOperation(availableItemsCount);
        }

        public int OperationID { get; private set; }

        public int AvailableItemsCount { get; private set; }

        public DateTimeOffset StartDate { get; set; }

        public DateTimeOffset EndDate { get; set; }

        public void SetExportOption(string name, object value)
        {
            lock (_options)
                _options[name] = value;
        }

        /// <summary>
        /// Returns the stored value, or null when the option was never set.
        /// </summary>
        public object GetExportOption(string name)
        {
            object value;
            lock (_options)
                return _options.TryGetValue(name, out value) ? value : null;
        }

        public bool GetBooleanExportOption(string name, bool defaultValue)
        {
            object value = GetExportOption(name);
            return value is bool ? (bool)value : defaultValue;
        }

        public override string ToString()
        {
            return this.OperationID.ToString();
        }
    }
}
