using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;

using PeldaZo.DBO;
using PeldaZo.DBO.Factories;
using PeldaZo.DBO.Time;

namespace PeldaZo.AutoTraq.Export {
  /// <summary>
  /// Base of the exporters: keeps the fields in the user's order, counts the exported items,
  /// reports progress and completion, and carries the cancellation of the export.
  /// </summary>
  public abstract class ExportProviderBase<T> : IExportProvider<T> {

    private readonly List<ExportField> _fields;
    private readonly CancellationTokenSource _cancellation = new CancellationTokenSource();
    private int _currentCount;

    protected ExportProviderBase(IEnumerable<ExportField> fields) {
      this._fields = new List<ExportField>(fields);
      this.TimeProvider = (TimeProvider)Repository.GetFactory(typeof(TimeProvider));
    }

    /// <summary>
    /// Raised after each exported item with the number of items exported so far.
    /// </summary>
    public event Action<int> ItemExported;

    /// <summary>
    /// Raised when the export has finished, with its result.
    /// </summary>
    public event Action<ExportResult> ExportFinished;

    public CancellationToken CancellationToken {
      get { return this._cancellation.Token; }
    }

    protected TimeProvider TimeProvider { get; private set; }

    /// <summary>
    /// Asks the running export to stop; no further item is processed.
    /// </summary>
    public void Cancel() {
      this._cancellation.Cancel();
    }

    public abstract void NotifyExportStarted(ExportOperation op);

    /// <summary>
    /// Exports the item; false (nothing exported) once the export was cancelled.
    /// </summary>
    public bool ProcessExportedItem(ExportOperation op, T dataItem) {
      if (this._cancellation.IsCancellationRequested)
        return false;

      this.ProcessExportedItemOverride(op, dataItem);
      int count = Interlocked.Increment(ref this._currentCount);

      Action<int> itemExported = this.ItemExported;
      if (itemExported != null)
        itemExported(count);
      return true;
    }

    public ExportResult NotifyExportFinished(ExportOperation op, ExportResult result) {
      result = this.NotifyExportFinishedOverride(op, result);

      Action<ExportResult> exportFinished = this.ExportFinished;
      if (exportFinished != null)
        exportFinished(result);
      return result;
    }

    protected abstract void ProcessExportedItemOverride(ExportOperation op, T dataItem);

    protected abstract ExportResult NotifyExportFinishedOverride(ExportOperation op, ExportResult result);

    protected IEnumerable<ExportField> GetSelectedExportFields() {
      return this._fields;
    }

    /// <summary>
    /// Releases the COM reference the Excel exporters hold on an Excel object; the objects of the
    /// Excel stand-in (stubs/Excel) are not COM objects and hold none.
    /// </summary>
    protected static void ReleaseComObject(object o) {
      if (Marshal.IsComObject(o))
        Marshal.ReleaseComObject(o);
    }

    /// <summary>
    /// Items exported so far (0 while the first item is processed).
    /// </summary>
    protected int GetCurrentCount() {
      return this._currentCount;
    }
  }
}
