/*
 * Writes audit events to a comma-separated text file, one row per event. NotifyExportStarted opens
 * the file, then writes a banner line, a blank line and a header row. ProcessExportedItemOverride
 * writes each event's row through the same writer. NotifyExportFinishedOverride closes the writer.
 * So the start call must come before any item and the finish call last. The header and row loops
 * walk the same selected fields in the same key order with the same comma rule, which keeps each
 * value under its title.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

using PeldaZo.DBO;
using PeldaZo.DBO.Audit;
using PeldaZo.AutoTraq.DBO;
using PeldaZo.DBO.Fobs;
using PeldaZo.DBO.Locks;
using PeldaZo.AutoTraq.Providers;

namespace PeldaZo.AutoTraq.Export {
  /// <summary>
  /// Implments a provider that exports audit trails data to a CSV format.
  /// </summary>
  public class AuditTrailsCSVExportProvider : AuditTrailsExportProviderBase {


    /// <summary>
    /// Target file, fixed at construction and opened only when the export starts.
    /// </summary>
    private string _path;
    /// <summary>
    /// Shared by all three notification methods: null until NotifyExportStarted creates it, and
    /// closed in NotifyExportFinishedOverride.
    /// </summary>
    private StreamWriter _writer;


    /// <summary>
    /// Stores the path without touching the disk, so a bad path only fails once the export starts.
    /// The field list is handed to the base class.
    /// </summary>
    public AuditTrailsCSVExportProvider(
      string filePath, IEnumerable<ExportField> fields)
      : base (fields)
    {

      this._path = filePath;

    }


    /// <summary>
    /// Runs after the last item and returns the incoming result unchanged.
    /// </summary>
    protected override ExportResult NotifyExportFinishedOverride(
      ExportOperation op, ExportResult result)
    {

      // Closing flushes whatever is still buffered to disk, so rows written by
      // ProcessExportedItemOverride only land fully in the file after this call. There is no
      // writer when the file could not be created.
      if (this._writer != null)
        this._writer.Close();


      return result;

    }


    /// <summary>
    /// Passing false for append means an existing file at the path is overwritten. The banner holds
    /// the entry assembly's version and today's date as month abbreviation, day and year.
    /// </summary>
    public override void NotifyExportStarted(ExportOperation op) {

      // First open the file successfully
      this._writer = new StreamWriter(
        this._path, false);

      // Now put in the initial fields, Could be configurable in the future
      this._writer.WriteLine(
        "AutoTraq v{0} - Audit Trails Report (generated {1:MMM dd yyyy})",
        Assembly.GetEntryAssembly().GetName().Version, DateTime.Now);
      // Blank line that separates the banner from the header row.
      this._writer.WriteLine();

      // Write the headers
      bool first = false;
      // Only fields that are Selected or Mandatory become columns. Here "first" means a column has
      // already been written, so a comma goes before every column but the first. The comma is
      // written before the key is checked. An unknown key after the first column therefore adds an
      // empty column. The row loop does the same, so alignment still holds.
      foreach (ExportField field in this.GetSelectedExportFields()) {

        // If this field is selected, include it.
        if (field.Selected || field.Mandatory) {

          // Put a comma in between each item
          if (first)
            this._writer.Write(',');

          // Map based on fieldKey
          if (String.Compare(field.Key, "AccessFob", true) == 0)
          {
            this._writer.Write(field.Title);
            first = true;
          }
          else if (String.Compare(field.Key, "AccessLockID", true) == 0)
          {
            this._writer.Write(field.Title);
            first = true;
          }
          else if (String.Compare(field.Key, "AccessLockAssetTag", true) == 0)
          {
            this._writer.Write(field.Title);
            first = true;
          }
          else if (String.Compare(field.Key, "AccessLockCustomerTag", true) == 0)
          {
            this._writer.Write(field.Title);
            first = true;
          }
          else if (String.Compare(field.Key, "AccessLockLocation", true) == 0)
          {
            this._writer.Write(field.Title);
            first = true;
          }
          else if (String.Compare(field.Key, "AccessLockSalesRoute", true) == 0)
          {
            this._writer.Write(field.Title);
            first = true;
          }
          else if (String.Compare(field.Key, "AccessLockZoneRoute", true) == 0)
          {
            this._writer.Write(field.Title);
            first = true;
          }
          else if (String.Compare(field.Key, "AccessLockAddress", true) == 0)
          {
            // The address key spans five columns, so its title is written five times to sit over
            // the street, city, state, zip and country values in each row.
            this._writer.Write(field.Title);
            first = true;
            this._writer.Write(',');
            this._writer.Write(field.Title);
            first = true;
            this._writer.Write(',');
            this._writer.Write(field.Title);
            first = true;
            this._writer.Write(',');
            this._writer.Write(field.Title);
            first = true;
            this._writer.Write(',');
            this._writer.Write(field.Title);
            first = true;
          }
          else if (String.Compare(field.Key, "AccessTime", true) == 0)
          {
            this._writer.Write(field.Title);
            first = true;
          }
          else if (String.Compare(field.Key, "AccessType", true) == 0)
          {
            this._writer.Write(field.Title);
            first = true;
          }
          else if (String.Compare(field.Key, "UserName", true) == 0)
          {
            this._writer.Write(field.Title);
            first = true;
          }
          else if (String.Compare(field.Key, "EventID", true) == 0)
          {
            this._writer.Write(field.Title);
            first = true;
          }
        }
      }

      // Clear the current line
      this._writer.WriteLine();


    }


    /// <summary>
    /// Derives every column's text first, then writes only the selected ones in the header's order.
    /// The row ends with a line break.
    /// </summary>
    protected override void ProcessExportedItemOverride(ExportOperation op, IAuditEvent dataItem) {

      // Cast to known
      var auditEvent = dataItem as AuditEvent;

      // Calculate things for the record:
      bool isKeypadFobSafe = auditEvent.AccessedLock.IsFobSafe
        && auditEvent.AccessFob.Type.CompareTo(
             auditEvent.AccessFob.Type.GetFactory().FobSafeKeypadEmulator) == 0;

      // First get the lock, then look up the lock
      var lock_ = auditEvent.AccessedLock as Lock;

      // Falls back to "- no asset -" when the accessed lock is not a Lock or has no asset tag.
      string assetTag = lock_ == null ? "- no asset -" : lock_.AssetTag ?? "- no asset -";
      // Values are written unquoted, so a comma inside one would split it into two columns. For
      // example, "Bay 4, Dock B" becomes "Bay 4  Dock B".
      assetTag = assetTag.Replace(',', ' ');

      string customerTag = lock_ == null ? String.Empty : lock_.CustomerTag ?? String.Empty;
      customerTag = customerTag.Replace(',', ' ');

      string location = lock_ == null ? String.Empty : lock_.LocationName ?? String.Empty;
      location = location.Replace(',', ' ');

      // Route numbers are formatted with ToString, giving an empty string only when there is no
      // Lock.
      string salesRoute = lock_ == null ? String.Empty : lock_.SalesRouteNumber.ToString();
      salesRoute = salesRoute.Replace(',', ' ');

      string zoneRoute = lock_ == null ? String.Empty : lock_.ZoneRouteNumber.ToString();
      zoneRoute = zoneRoute.Replace(',', ' ');

      // Street and second address line are joined by a space. With Street "12 Main St" and no
      // second line this yields "12 Main St " with a trailing space.
      string address1 = lock_ == null || lock_.LocationAddress == null ? String.Empty : String.Format("{0} {1}", lock_.LocationAddress.Street, lock_.LocationAddress.AddressLine2);
      address1 = address1.Replace(',', ' ');

      string address2 = lock_ == null || lock_.LocationAddress == null || lock_.LocationAddress.City == null ? String.Empty : lock_.LocationAddress.City;
      address2 = address2.Replace(',', ' ');

      string address3 = lock_ == null || lock_.LocationAddress == null || lock_.LocationAddress.State == null ? String.Empty : lock_.LocationAddress.State;
      address3 = address3.Replace(',', ' ');

      string address4 = lock_ == null || lock_.LocationAddress == null || lock_.LocationAddress.ZipCode == null ? String.Empty : lock_.LocationAddress.ZipCode;
      address4 = address4.Replace(',', ' ');

      string address5 = lock_ == null || lock_.LocationAddress == null || lock_.LocationAddress.Country == null ? String.Empty : lock_.LocationAddress.Country;
      address5 = address5.Replace(',', ' ');

      // Shows "No User Assigned" when the event has no user.
      string userName = auditEvent == null || auditEvent.User == null ? "No User Assigned" : auditEvent.User.GetFullName();
      string accessFobLabel = string.Empty;
      if(auditEvent != null && auditEvent.AccessFob != null){
        if(auditEvent.AccessFob is IAutoTraqFob){
            // AutoTraq fobs show label and index joined by a hyphen. Label "A7" with index 3 gives
            // "A7-3". Other fobs show the label alone.
            accessFobLabel = String.Format("{0}-{1}", auditEvent.AccessFob.KeyLabel, auditEvent.AccessFob.KeyIndex);
        }else{
            accessFobLabel = String.Format("{0}", auditEvent.AccessFob.KeyLabel);
        }
      }

      // Formatted as year-month-day with a 24-hour clock.
      string accessFobTime = auditEvent == null ? String.Empty : auditEvent.AccessTime.ToString("yyyy-MM-dd HH:mm");
      // Replaced by "---" unless the fob is an AutoTraq fob or the event is a keypad access on a
      // fob safe.
      if(!auditEvent.AccessFob.IsAutotraq() && !isKeypadFobSafe)
      {
        accessFobTime = "---";
      }

      // FormatAccessType from the base class turns the event's access type into text.
      string accessType = auditEvent == null ? "N/A" : this.FormatAccessType(auditEvent.AccessType);

      // Nuke the above for keypad fobs
      if (auditEvent.AccessedLock.IsFobSafe) {

        // Get the lock info, make sure there is no user, and set the installed lock.
        Lock foundLock = LockInfoProvider.Current.GetLockInformation(
          auditEvent.AccessedLock.LockID, auditEvent.AccessTime);
        // For fob safes, the asset tag column is labelled "FOB SAFE". The customer tag column
        // shows the user assigned to the lock as looked up for this event's access time.
        assetTag = "FOB SAFE";
        if (foundLock.AssignedUser != null)
          customerTag = foundLock.AssignedUser.GetFullName();
        else
          customerTag = "";

        // Yeah, these are lies:
        if (isKeypadFobSafe) {

          // A keypad emulator fob on a fob safe is reported as a keypad unlock with no named user.
          // Any other fob on a fob safe is reported as "Locked".
          userName = "KeyPad Access";
          accessType = "Unlocked";

        } else {

          accessType = "Locked";

        }
      }

      // Write the headers
      bool first = false;
      foreach (ExportField field in this.GetSelectedExportFields()) {

        // If this field is selected, include it.
        if (field.Selected || field.Mandatory) {

          // Put a comma in between each item
          if (first)
            this._writer.Write(',');

          // Map based on fieldKey
          if (String.Compare(field.Key, "AccessFob", true) == 0)
          {
            this._writer.Write(accessFobLabel);
            first = true;
          }
          else if (String.Compare(field.Key, "AccessLockID", true) == 0)
          {
            // Lock ID is written through the writer's own formatting. It is not passed through the
            // comma replacement.
            this._writer.Write(auditEvent.AccessedLock.LockID);
            first = true;
          }
          else if (String.Compare(field.Key, "AccessLockAssetTag", true) == 0)
          {
            this._writer.Write(assetTag);
            first = true;
          }
          else if (String.Compare(field.Key, "AccessLockCustomerTag", true) == 0)
          {
            this._writer.Write(customerTag);
            first = true;
          }
          else if (String.Compare(field.Key, "AccessLockLocation", true) == 0)
          {
            this._writer.Write(location);
            first = true;
          }
          else if (String.Compare(field.Key, "AccessLockSalesRoute", true) == 0)
          {
            this._writer.Write(salesRoute);
            first = true;
          }
          else if (String.Compare(field.Key, "AccessLockZoneRoute", true) == 0)
          {
            this._writer.Write(zoneRoute);
            first = true;
          }
          else if (String.Compare(field.Key, "AccessLockAddress", true) == 0)
          {
            // Five values for the one address field, matching the five repeated titles in the
            // header.
            this._writer.Write(address1);
            first = true;
            this._writer.Write(',');
            this._writer.Write(address2);
            first = true;
            this._writer.Write(',');
            this._writer.Write(address3);
            first = true;
            this._writer.Write(',');
            this._writer.Write(address4);
            first = true;
            this._writer.Write(',');
            this._writer.Write(address5);
            first = true;
          }
          else if (String.Compare(field.Key, "AccessTime", true) == 0)
          {
            this._writer.Write(accessFobTime);
            first = true;
          }
          else if (String.Compare(field.Key, "AccessType", true) == 0)
          {
            this._writer.Write(accessType);
            first = true;
          }
          else if (String.Compare(field.Key, "UserName", true) == 0)
          {
            this._writer.Write(userName);
            first = true;
          }
          else if (String.Compare(field.Key, "EventID", true) == 0)
          {
            this._writer.Write(auditEvent.EventID);
            first = true;
          }
        }
      }

      // Clear the current line
      this._writer.WriteLine();

    }


  }


}
