using System.Collections.Generic;

using PeldaZo.DBO.Locks;

namespace PeldaZo.AutoTraq.Export {
  /// <summary>
  /// Base of the locks exporters; LockInfoProvider.ExportLocks feeds it the locks.
  /// </summary>
  public abstract class LocksExportProviderBase : ExportProviderBase<ILock> {

    protected LocksExportProviderBase(IEnumerable<ExportField> fields)
      : base(fields) {
    }
  }
}
