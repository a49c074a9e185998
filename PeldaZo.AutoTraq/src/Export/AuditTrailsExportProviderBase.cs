using System.Collections.Generic;

using PeldaZo.DBO.Audit;

namespace PeldaZo.AutoTraq.Export {
  /// <summary>
  /// Base of the audit trails exporters; AuditTrailsProvider.ExportAuditTrails feeds it the events.
  /// </summary>
  public abstract class AuditTrailsExportProviderBase : ExportProviderBase<IAuditEvent> {

    protected AuditTrailsExportProviderBase(IEnumerable<ExportField> fields)
      : base(fields) {
    }

    /// <summary>
    /// The names of the access type's flags, e.g. "Valid / LowBattery" (no commas: the CSV
    /// exporter writes values unquoted).
    /// </summary>
    protected string FormatAccessType(AccessType accessType) {
      return accessType.ToString().Replace(", ", " / ");
    }
  }
}
