/*
 * Lists a remote database's audit events in a virtual-mode grid that fetches rows page by page as
 * they are drawn. Refresh checks the lock ID, then copies the filter controls into fields, and
 * RunQuery counts the matching events and opens a query token for them. The grid's CellValueNeeded
 * asks GetEvent for each row; GetEvent loads pages of PageSize events through the token and caches
 * them until the next query. Clicking a sortable header changes the sort and reruns the query, and
 * Export reuses the same captured filters and sort. The token and the page cache are always reset
 * together by CloseQuery, including when the form closes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using PeldaZo.AutoTraq.DBO;
using PeldaZo.AutoTraq.Export;
using PeldaZo.AutoTraq.Logging;
using PeldaZo.AutoTraq.Properties;
using PeldaZo.AutoTraq.Providers;
using PeldaZo.DBO.Audit;
using PeldaZo.DBO.Fobs;
using PeldaZo.DBO.Users;
using SortColumns = PeldaZo.AutoTraq.Providers.AuditTrailsProvider.AuditTrailsSortColumns;

namespace PeldaZo.AutoTraq.Dialogs
{
    /// <summary>
    /// The audit trails of the remote database between two dates, filtered and sorted, loaded into
    /// the grid page by page. "Columns..." chooses the optional columns; "Export..." writes the
    /// listed events with the shown columns to a CSV file or an Excel workbook.
    /// </summary>
    internal class AuditTrailsDialog : ResizableDialog
    {
        /// <summary>
        /// Number of events fetched per provider call and cached as one page; row 250, for example,
        /// falls in page 2 at index 50.
        /// </summary>
        private const int PageSize = 100;

        private Label lblFrom;
        private DateTimePicker dtpStart;
        private Label lblTo;
        private DateTimePicker dtpEnd;
        private Label lblUser;
        private ComboBox cboUser;
        private Label lblLockID;
        private TextBox txtLockID;
        private Label lblAssetTag;
        private TextBox txtAssetTag;
        private Label lblCustomerTag;
        private TextBox txtCustomerTag;
        private CheckBox chkOnlyATandP1;
        private CheckBox chkOnlyValid;
        private CheckBox chkOnlyInvalid;
        private Button btnRefresh;
        private DataGridView grdAuditTrails;
        private Label lblCount;
        private Button btnColumns;
        private Button btnExport;
        private Button btnClose;

        /// <summary>
        /// Users in the order they appear in cboUser, offset by one because index 0 of the combo is
        /// "(All users)".
        /// </summary>
        private readonly List<IUser> users = new List<IUser>();
        /// <summary>
        /// Pages of the current query keyed by page number; they belong to queryToken and are
        /// dropped by CloseQuery whenever the token changes.
        /// </summary>
        private readonly Dictionary<int, IList<IAuditEvent>> pages = new Dictionary<int, IList<IAuditEvent>>();
        /// <summary>
        /// Null before the first successful query, after a failed one and after closing;
        /// CellValueNeeded and Export do nothing while it is null.
        /// </summary>
        private MockDB.IRetrieveAuditTrailsToken queryToken;
        /// <summary>
        /// The default sort is newest first, which matches the descending glyph the constructor
        /// puts on the Access Time header.
        /// </summary>
        private SortColumns sortColumn = SortColumns.AccessTime;
        private bool sortAscending = false;

        // The filters of the listed events; Export uses these, not what was typed since.
        private DateTimeOffset start;
        /// <summary>
        /// The last second of the end day, so the end date is included.
        /// </summary>
        private DateTimeOffset end;
        private bool onlyATandP1;
        private bool onlyValid;
        private bool onlyInvalid;
        /// <summary>
        /// Null means events of all users.
        /// </summary>
        private Guid? userID;
        private int? lockID;
        private string assetTag;
        private string customerTag;

        /// <summary>
        /// The order of the AddColumn calls matters: GetExportFields treats the columns created
        /// first (indexes 0 to 3) as mandatory export fields.
        /// </summary>
        public AuditTrailsDialog()
        {
            this.InitializeComponent();

            // Sortable columns get their provider sort column in Tag; the header click handler
            // reads it back.
            this.AddColumn("AccessTime", "Access Time", 130, SortColumns.AccessTime, true);
            this.AddColumn("AccessFob", "Fob", 90, SortColumns.Fob, true);
            this.AddColumn("UserName", "User", 140, SortColumns.User, true);
            this.AddColumn("AccessType", "Status", 110, SortColumns.Status, true);
            this.AddColumn("AccessLockID", "Lock ID", 70, SortColumns.LockID, true);
            this.AddColumn("AccessLockAssetTag", "Asset Number", 110, SortColumns.Asset, true);
            this.AddColumn("AccessLockCustomerTag", "Customer Number", 120, SortColumns.Customer, true);
            // The location and address columns start hidden, have no sort, and can be shown
            // through "Columns...".
            this.AddColumn("AccessLockLocation", "Location", 120, null, false);
            this.AddColumn("AccessLockSalesRoute", "Sales Route", 80, null, false);
            this.AddColumn("AccessLockZoneRoute", "Zone Route", 80, null, false);
            this.AddColumn("AddressStreet", "Street", 120, null, false);
            this.AddColumn("AddressCity", "City", 90, null, false);
            this.AddColumn("AddressState", "State", 60, null, false);
            this.AddColumn("AddressZip", "Zip", 60, null, false);
            this.grdAuditTrails.Columns["AccessTime"].HeaderCell.SortGlyphDirection = SortOrder.Descending;

            this.dtpEnd.Value = DateTime.Today;
            this.dtpStart.Value = DateTime.Today.AddDays(-30);

            this.btnRefresh.Click += this.btnRefresh_Click;
            this.btnColumns.Click += this.btnColumns_Click;
            this.btnExport.Click += this.btnExport_Click;
            // The grid runs in virtual mode, so this handler is the only source of cell values.
            this.grdAuditTrails.CellValueNeeded += this.grdAuditTrails_CellValueNeeded;
            this.grdAuditTrails.ColumnHeaderMouseClick += this.grdAuditTrails_ColumnHeaderMouseClick;
        }

        /// <summary>
        /// Programmatic sort mode lets the header show a glyph while the grid never sorts rows
        /// itself; sorting is done by rerunning the query.
        /// </summary>
        private void AddColumn(string name, string title, int width, SortColumns? sortBy, bool visible)
        {
            var column = new DataGridViewTextBoxColumn();
            column.Name = name;
            column.HeaderText = title;
            column.Width = width;
            column.Visible = visible;
            // A null sortBy is stored as null, so the header click handler's "as SortColumns?"
            // gives no value for such columns.
            column.Tag = sortBy;
            column.SortMode = sortBy.HasValue ? DataGridViewColumnSortMode.Programmatic : DataGridViewColumnSortMode.NotSortable;
            this.grdAuditTrails.Columns.Add(column);
        }

        /// <summary>
        /// Users are loaded once the form is shown, and the first query starts there, not in the
        /// constructor.
        /// </summary>
        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);

            this.cboUser.Items.Add("(All users)");
            try
            {
                foreach (IUser user in MockDB.Instance.GetUsers(false))
                {
                    this.users.Add(user);
                    this.cboUser.Items.Add(user.GetFullName());
                }
            }
            catch (Exception ex)
            {
                // If loading fails, the combo keeps "(All users)" and any users added before the
                // error, still matching the users list.
                Log.LogError("AuditTrailsDialog", "Error loading the users: {0}", Log.LinePrintException(ex));
            }
            // Index 0 makes Refresh capture a null userID, which means all users.
            this.cboUser.SelectedIndex = 0;

            // Goes through the Refresh handler so the first query uses the same checks and filter
            // capture as later ones.
            this.btnRefresh.PerformClick();
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // Disposes the open query token before the form goes away.
            this.CloseQuery();
            base.OnFormClosed(e);
        }

        private void btnRefresh_Click(object sender, EventArgs e)
        {
            int parsedLockID = 0;
            // Checks the text before any field changes, so an invalid lock ID keeps the previous
            // filters and the listed results.
            if (this.txtLockID.Text.Trim().Length > 0 && !int.TryParse(this.txtLockID.Text.Trim(), out parsedLockID))
            {
                MessageBox.Show(this, "The lock ID must be a number.", "Audit Trails", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Both bounds are built from local dates: a start day D gives D at 00:00:00 and an end
            // day D gives D at 23:59:59.
            this.start = new DateTimeOffset(this.dtpStart.Value.Date);
            this.end = new DateTimeOffset(this.dtpEnd.Value.Date.AddDays(1).AddSeconds(-1));
            this.onlyATandP1 = this.chkOnlyATandP1.Checked;
            this.onlyValid = this.chkOnlyValid.Checked;
            this.onlyInvalid = this.chkOnlyInvalid.Checked;
            // The combo index minus one picks the user, since index 0 is "(All users)".
            this.userID = this.cboUser.SelectedIndex > 0 ? this.users[this.cboUser.SelectedIndex - 1].UserID as Guid? : null;
            // parsedLockID is only read here when the text is non-empty, and then TryParse above
            // has already succeeded.
            this.lockID = this.txtLockID.Text.Trim().Length > 0 ? parsedLockID : null;
            // Blank tag boxes become null, meaning no filter on that tag.
            this.assetTag = this.txtAssetTag.Text.Trim().Length > 0 ? this.txtAssetTag.Text.Trim() : null;
            this.customerTag = this.txtCustomerTag.Text.Trim().Length > 0 ? this.txtCustomerTag.Text.Trim() : null;

            this.RunQuery();
        }

        /// <summary>
        /// Counts the events of the current filters and opens the query the grid pages through.
        /// </summary>
        private void RunQuery()
        {
            // Dropping the old token and cache and setting RowCount to 0 first keeps the grid from
            // asking for rows of the old query while the new one opens.
            this.CloseQuery();
            this.grdAuditTrails.RowCount = 0;
            try
            {
                // If the count or the token fails, RowCount stays 0 and the error is shown in
                // lblCount and in a message box.
                int count = AuditTrailsProvider.Current.GetAuditTrailsCount(this.start, this.end, this.onlyATandP1, this.onlyValid, this.onlyInvalid,
                    this.userID, this.lockID, this.assetTag, this.customerTag);
                this.queryToken = AuditTrailsProvider.Current.GetAuditTrailsQueryToken(this.start, this.end, this.onlyATandP1, this.onlyValid, this.onlyInvalid,
                    this.userID, this.lockID, this.assetTag, this.customerTag, this.sortColumn, this.sortAscending);
                // RowCount is set only after the token exists, so the rows the grid then requests
                // can be loaded through it.
                this.grdAuditTrails.RowCount = count;
                this.lblCount.Text = string.Format("{0} audit events", count);
            }
            catch (Exception ex)
            {
                Log.LogError("AuditTrailsDialog", "Error querying the audit trails: {0}", Log.LinePrintException(ex));
                this.lblCount.Text = "The audit trails could not be loaded.";
                MessageBox.Show(this, "The audit trails could not be loaded from the database.\r\n\r\n" + ex.Message, "Audit Trails", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            // Forces a repaint so visible cells ask for their values again.
            this.grdAuditTrails.Invalidate();
        }

        private void CloseQuery()
        {
            // The cache is cleared even when there is no token, so no stale page survives a new
            // query.
            this.pages.Clear();
            if (this.queryToken != null)
            {
                this.queryToken.Dispose();
                this.queryToken = null;
            }
        }

        /// <summary>
        /// The event of a grid row, loading its page from the query when it is not loaded yet;
        /// null when the page could not be loaded.
        /// </summary>
        private IAuditEvent GetEvent(int rowIndex)
        {
            // Row 250 gives page 2, fetched with offset 200 and count 100, and index 50 within it.
            int page = rowIndex / PageSize;
            IList<IAuditEvent> events;
            if (!this.pages.TryGetValue(page, out events))
            {
                try
                {
                    events = AuditTrailsProvider.Current.GetAuditTrails(this.queryToken, page * PageSize, PageSize, CancellationToken.None);
                }
                catch (Exception ex)
                {
                    Log.LogError("AuditTrailsDialog", "Error loading audit trails {0} to {1}: {2}", page * PageSize, (page + 1) * PageSize - 1, Log.LinePrintException(ex));
                    // A failed page is cached as empty, so its rows stay blank and are not fetched
                    // again until the next query.
                    events = new List<IAuditEvent>();
                }
                this.pages[page] = events;
            }
            int index = rowIndex % PageSize;
            // A page with fewer events than requested gives null for the rows past its end, and
            // those cells stay blank.
            return index < events.Count ? events[index] : null;
        }

        private void grdAuditTrails_CellValueNeeded(object sender, DataGridViewCellValueEventArgs e)
        {
            // When no event is found, e.Value is left unset and the cell shows empty.
            IAuditEvent auditEvent = this.queryToken == null ? null : this.GetEvent(e.RowIndex);
            if (auditEvent != null)
            {
                e.Value = GetCellText(auditEvent, this.grdAuditTrails.Columns[e.ColumnIndex].Name);
            }
        }

        /// <summary>
        /// Maps a column name to its display text; lock details beyond LockID are shown only when
        /// the accessed lock is a Lock.
        /// </summary>
        private static string GetCellText(IAuditEvent auditEvent, string column)
        {
            var accessedLock = auditEvent.AccessedLock as Lock;
            IPhysicalAddress address = accessedLock == null ? null : accessedLock.LocationAddress;
            switch (column)
            {
                case "AccessTime":
                    return auditEvent.AccessTime.ToString("yyyy-MM-dd HH:mm");
                case "AccessFob":
                    if (auditEvent.AccessFob == null)
                        return string.Empty;
                    // Fobs of type IAutoTraqFob show label and index, so label "A" with index 3
                    // shows "A-3"; other fobs show their label only.
                    return auditEvent.AccessFob is IAutoTraqFob
                        ? string.Format("{0}-{1}", auditEvent.AccessFob.KeyLabel, auditEvent.AccessFob.KeyIndex)
                        : auditEvent.AccessFob.KeyLabel;
                case "UserName":
                    return auditEvent.User == null ? "No User Assigned" : auditEvent.User.GetFullName();
                case "AccessType":
                    return auditEvent.AccessType.ToString();
                case "AccessLockID":
                    return auditEvent.AccessedLock == null ? string.Empty : auditEvent.AccessedLock.LockID.ToString();
                case "AccessLockAssetTag":
                    return accessedLock == null ? string.Empty : accessedLock.AssetTag;
                case "AccessLockCustomerTag":
                    return accessedLock == null ? string.Empty : accessedLock.CustomerTag;
                case "AccessLockLocation":
                    return accessedLock == null ? string.Empty : accessedLock.LocationName;
                case "AccessLockSalesRoute":
                    return accessedLock == null ? string.Empty : accessedLock.SalesRouteNumber.ToString();
                case "AccessLockZoneRoute":
                    return accessedLock == null ? string.Empty : accessedLock.ZoneRouteNumber.ToString();
                case "AddressStreet":
                    return address == null ? string.Empty : string.Format("{0} {1}", address.Street, address.AddressLine2).Trim();
                case "AddressCity":
                    return address == null ? string.Empty : address.City;
                case "AddressState":
                    return address == null ? string.Empty : address.State;
                case "AddressZip":
                    return address == null ? string.Empty : address.ZipCode;
            }
            // Any column name not listed above shows empty.
            return string.Empty;
        }

        private void grdAuditTrails_ColumnHeaderMouseClick(object sender, DataGridViewCellMouseEventArgs e)
        {
            DataGridViewColumn column = this.grdAuditTrails.Columns[e.ColumnIndex];
            // Columns created without a sort column carry no value here, and clicks on them are
            // ignored.
            SortColumns? sortBy = column.Tag as SortColumns?;
            if (!sortBy.HasValue)
                return;

            // A second click on the sorted column reverses the order.
            this.sortAscending = sortBy.Value == this.sortColumn ? !this.sortAscending : true;
            // A click on another column always starts in ascending order.
            this.sortColumn = sortBy.Value;
            // Clears every glyph so only the sorted column shows one.
            foreach (DataGridViewColumn other in this.grdAuditTrails.Columns)
                other.HeaderCell.SortGlyphDirection = SortOrder.None;
            column.HeaderCell.SortGlyphDirection = this.sortAscending ? SortOrder.Ascending : SortOrder.Descending;

            // Sorting happens in the query, so the cache is dropped and the rows are fetched again
            // in the new order.
            this.RunQuery();
        }

        private void btnColumns_Click(object sender, EventArgs e)
        {
            using (var dialog = new CustomizeColumnsDialog())
            {
                // Maps each optional column name to its checkbox; Access Time, Fob, User and
                // Status are not in the map and cannot be hidden from here.
                var boxes = new Dictionary<string, CheckBox>
                {
                    { "AccessLockAssetTag", dialog.chkAssetNumber },
                    { "AccessLockCustomerTag", dialog.chkCustomerNumber },
                    { "AccessLockLocation", dialog.chkLocation },
                    { "AccessLockID", dialog.chkLockID },
                    { "AccessLockSalesRoute", dialog.chkSalesRoute },
                    { "AccessLockZoneRoute", dialog.chkZoneRoute },
                    { "AddressStreet", dialog.chkAddressStreet },
                    { "AddressCity", dialog.chkAddressCity },
                    { "AddressState", dialog.chkAddressState },
                    { "AddressZip", dialog.chkAddressZip },
                };
                // Checkboxes start from the columns' current visibility.
                foreach (var pair in boxes)
                    pair.Value.Checked = this.grdAuditTrails.Columns[pair.Key].Visible;

                // Cancelling leaves every column as it was.
                if (dialog.ShowDialog(this) != DialogResult.OK)
                    return;

                foreach (var pair in boxes)
                    this.grdAuditTrails.Columns[pair.Key].Visible = pair.Value.Checked;
            }
        }

        /// <summary>
        /// The export fields in the grid's column order: the first four are mandatory, the others
        /// are selected when shown; the four address columns are exported as one address field.
        /// </summary>
        internal List<ExportField> GetExportFields()
        {
            // Fields follow the grid's display order, so columns the user has moved export in
            // their shown position.
            var fields = new List<ExportField>();
            ExportField address = null;
            var columns = new List<DataGridViewColumn>();
            foreach (DataGridViewColumn column in this.grdAuditTrails.Columns)
                columns.Add(column);
            columns.Sort((a, b) => a.DisplayIndex.CompareTo(b.DisplayIndex));
            foreach (DataGridViewColumn column in columns)
            {
                // The four address columns become one field at the position of the first one in
                // display order; it is selected if any of them is visible.
                if (column.Name.StartsWith("Address"))
                {
                    if (address == null)
                    {
                        address = new ExportField("AccessLockAddress", "Address", false);
                        fields.Add(address);
                    }
                    address.Selected |= column.Visible;
                    continue;
                }
                // Mandatory is decided by creation index, not display position, so it always
                // covers Access Time, Fob, User and Status.
                bool mandatory = column.Index < 4;
                fields.Add(new ExportField(column.Name, column.HeaderText, mandatory) { Selected = column.Visible });
            }
            return fields;
        }

        private void btnExport_Click(object sender, EventArgs e)
        {
            // Nothing is exported until a query has opened successfully.
            if (this.queryToken == null)
                return;

            using (var saveDialog = new SaveFileDialog())
            {
                saveDialog.Title = "Export Audit Trails";
                saveDialog.Filter = "CSV file (*.csv)|*.csv|Excel workbook (*.xls)|*.xls";
                saveDialog.FileName = "AuditTrails";
                if (saveDialog.ShowDialog(this) != DialogResult.OK)
                    return;

                // FilterIndex counts from 1, so 2 is the Excel entry; any other choice writes CSV.
                AuditTrailsExportProviderBase provider = saveDialog.FilterIndex == 2
                    ? new AuditTrailsExcelExportProvider(saveDialog.FileName, this.GetExportFields())
                    : new AuditTrailsCSVExportProvider(saveDialog.FileName, this.GetExportFields());
                try
                {
                    // The export runs the query again through the provider with the captured
                    // filters and sort, not through the grid's cached pages.
                    ExportProgressDialog.ShowExport(this, provider, () => AuditTrailsProvider.Current.ExportAuditTrails(provider,
                        this.start, this.end, this.onlyATandP1, this.onlyValid, this.onlyInvalid,
                        this.userID, this.lockID, this.assetTag, this.customerTag, this.sortColumn, this.sortAscending));
                }
                catch (InvalidOperationException ex)
                {
                    // Only InvalidOperationException is caught and shown as a warning; any other
                    // exception propagates.
                    MessageBox.Show(this, ex.Message, "Export Audit Trails", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
        }

        /// <summary>
        /// Lays out the controls; Enter triggers Refresh through AcceptButton, and Escape closes
        /// through the Close button's Cancel result.
        /// </summary>
        private void InitializeComponent()
        {
            this.lblFrom = new Label();
            this.dtpStart = new DateTimePicker();
            this.lblTo = new Label();
            this.dtpEnd = new DateTimePicker();
            this.lblUser = new Label();
            this.cboUser = new ComboBox();
            this.lblLockID = new Label();
            this.txtLockID = new TextBox();
            this.lblAssetTag = new Label();
            this.txtAssetTag = new TextBox();
            this.lblCustomerTag = new Label();
            this.txtCustomerTag = new TextBox();
            this.chkOnlyATandP1 = new CheckBox();
            this.chkOnlyValid = new CheckBox();
            this.chkOnlyInvalid = new CheckBox();
            this.btnRefresh = new Button();
            this.grdAuditTrails = new DataGridView();
            this.lblCount = new Label();
            this.btnColumns = new Button();
            this.btnExport = new Button();
            this.btnClose = new Button();
            ((System.ComponentModel.ISupportInitialize)(this.grdAuditTrails)).BeginInit();
            this.SuspendLayout();
            // 
            // lblFrom
            // 
            this.lblFrom.Location = new Point(12, 15);
            this.lblFrom.Name = "lblFrom";
            this.lblFrom.Size = new Size(50, 23);
            this.lblFrom.Text = "From:";
            // 
            // dtpStart
            // 
            this.dtpStart.Format = DateTimePickerFormat.Short;
            this.dtpStart.Location = new Point(64, 12);
            this.dtpStart.Name = "dtpStart";
            this.dtpStart.Size = new Size(130, 25);
            this.dtpStart.TabIndex = 0;
            // 
            // lblTo
            // 
            this.lblTo.Location = new Point(206, 15);
            this.lblTo.Name = "lblTo";
            this.lblTo.Size = new Size(30, 23);
            this.lblTo.Text = "To:";
            // 
            // dtpEnd
            // 
            this.dtpEnd.Format = DateTimePickerFormat.Short;
            this.dtpEnd.Location = new Point(240, 12);
            this.dtpEnd.Name = "dtpEnd";
            this.dtpEnd.Size = new Size(130, 25);
            this.dtpEnd.TabIndex = 1;
            // 
            // lblUser
            // 
            this.lblUser.Location = new Point(386, 15);
            this.lblUser.Name = "lblUser";
            this.lblUser.Size = new Size(40, 23);
            this.lblUser.Text = "User:";
            // 
            // cboUser
            // 
            this.cboUser.DropDownStyle = ComboBoxStyle.DropDownList;
            this.cboUser.Location = new Point(430, 12);
            this.cboUser.Name = "cboUser";
            this.cboUser.Size = new Size(200, 25);
            this.cboUser.TabIndex = 2;
            // 
            // lblLockID
            // 
            this.lblLockID.Location = new Point(12, 49);
            this.lblLockID.Name = "lblLockID";
            this.lblLockID.Size = new Size(60, 23);
            this.lblLockID.Text = "Lock ID:";
            // 
            // txtLockID
            // 
            this.txtLockID.Location = new Point(76, 46);
            this.txtLockID.Name = "txtLockID";
            this.txtLockID.Size = new Size(80, 25);
            this.txtLockID.TabIndex = 3;
            // 
            // lblAssetTag
            // 
            this.lblAssetTag.Location = new Point(170, 49);
            this.lblAssetTag.Name = "lblAssetTag";
            this.lblAssetTag.Size = new Size(100, 23);
            this.lblAssetTag.Text = "Asset Number:";
            // 
            // txtAssetTag
            // 
            this.txtAssetTag.Location = new Point(274, 46);
            this.txtAssetTag.Name = "txtAssetTag";
            this.txtAssetTag.Size = new Size(120, 25);
            this.txtAssetTag.TabIndex = 4;
            // 
            // lblCustomerTag
            // 
            this.lblCustomerTag.Location = new Point(404, 49);
            this.lblCustomerTag.Name = "lblCustomerTag";
            this.lblCustomerTag.Size = new Size(132, 23);
            this.lblCustomerTag.Text = "Customer Number:";
            // 
            // txtCustomerTag
            // 
            this.txtCustomerTag.Location = new Point(538, 46);
            this.txtCustomerTag.Name = "txtCustomerTag";
            this.txtCustomerTag.Size = new Size(120, 25);
            this.txtCustomerTag.TabIndex = 5;
            // 
            // chkOnlyATandP1
            // 
            this.chkOnlyATandP1.Location = new Point(12, 80);
            this.chkOnlyATandP1.Name = "chkOnlyATandP1";
            this.chkOnlyATandP1.Size = new Size(240, 24);
            this.chkOnlyATandP1.TabIndex = 6;
            this.chkOnlyATandP1.Text = "Only AutoTraq and P1 fobs";
            // 
            // chkOnlyValid
            // 
            this.chkOnlyValid.Location = new Point(260, 80);
            this.chkOnlyValid.Name = "chkOnlyValid";
            this.chkOnlyValid.Size = new Size(150, 24);
            this.chkOnlyValid.TabIndex = 7;
            this.chkOnlyValid.Text = "Only valid";
            // 
            // chkOnlyInvalid
            // 
            this.chkOnlyInvalid.Location = new Point(420, 80);
            this.chkOnlyInvalid.Name = "chkOnlyInvalid";
            this.chkOnlyInvalid.Size = new Size(150, 24);
            this.chkOnlyInvalid.TabIndex = 8;
            this.chkOnlyInvalid.Text = "Only invalid";
            // 
            // btnRefresh
            // 
            this.btnRefresh.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            this.btnRefresh.Image = Resources.refresh_history_16;
            this.btnRefresh.ImageAlign = ContentAlignment.MiddleLeft;
            this.btnRefresh.Location = new Point(772, 44);
            this.btnRefresh.Name = "btnRefresh";
            this.btnRefresh.Size = new Size(100, 30);
            this.btnRefresh.TabIndex = 9;
            this.btnRefresh.Text = "Refresh";
            this.btnRefresh.TextImageRelation = TextImageRelation.ImageBeforeText;
            this.btnRefresh.UseVisualStyleBackColor = true;
            // 
            // grdAuditTrails
            // 
            this.grdAuditTrails.AllowUserToAddRows = false;
            this.grdAuditTrails.AllowUserToDeleteRows = false;
            this.grdAuditTrails.AllowUserToResizeRows = false;
            this.grdAuditTrails.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            this.grdAuditTrails.BackgroundColor = SystemColors.Window;
            this.grdAuditTrails.Location = new Point(12, 112);
            this.grdAuditTrails.Name = "grdAuditTrails";
            this.grdAuditTrails.ReadOnly = true;
            this.grdAuditTrails.RowHeadersVisible = false;
            this.grdAuditTrails.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            this.grdAuditTrails.Size = new Size(860, 400);
            this.grdAuditTrails.TabIndex = 10;
            this.grdAuditTrails.VirtualMode = true;
            // 
            // lblCount
            // 
            this.lblCount.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            this.lblCount.Location = new Point(12, 527);
            this.lblCount.Name = "lblCount";
            this.lblCount.Size = new Size(400, 23);
            // 
            // btnColumns
            // 
            this.btnColumns.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            this.btnColumns.Location = new Point(560, 522);
            this.btnColumns.Name = "btnColumns";
            this.btnColumns.Size = new Size(100, 30);
            this.btnColumns.TabIndex = 11;
            this.btnColumns.Text = "Columns...";
            this.btnColumns.UseVisualStyleBackColor = true;
            // 
            // btnExport
            // 
            this.btnExport.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            this.btnExport.Image = Resources._16_export;
            this.btnExport.ImageAlign = ContentAlignment.MiddleLeft;
            this.btnExport.Location = new Point(666, 522);
            this.btnExport.Name = "btnExport";
            this.btnExport.Size = new Size(100, 30);
            this.btnExport.TabIndex = 12;
            this.btnExport.Text = "Export...";
            this.btnExport.TextImageRelation = TextImageRelation.ImageBeforeText;
            this.btnExport.UseVisualStyleBackColor = true;
            // 
            // btnClose
            // 
            this.btnClose.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            this.btnClose.DialogResult = DialogResult.Cancel;
            this.btnClose.Location = new Point(772, 522);
            this.btnClose.Name = "btnClose";
            this.btnClose.Size = new Size(100, 30);
            this.btnClose.TabIndex = 13;
            this.btnClose.Text = "Close";
            this.btnClose.UseVisualStyleBackColor = true;
            // 
            // AuditTrailsDialog
            // 
            this.AcceptButton = this.btnRefresh;
            this.AutoScaleDimensions = new SizeF(96F, 96F);
            this.AutoScaleMode = AutoScaleMode.Dpi;
            this.BackColor = SystemColors.Window;
            this.CancelButton = this.btnClose;
            this.ClientSize = new Size(884, 561);
            this.Controls.Add(this.lblFrom);
            this.Controls.Add(this.dtpStart);
            this.Controls.Add(this.lblTo);
            this.Controls.Add(this.dtpEnd);
            this.Controls.Add(this.lblUser);
            this.Controls.Add(this.cboUser);
            this.Controls.Add(this.lblLockID);
            this.Controls.Add(this.txtLockID);
            this.Controls.Add(this.lblAssetTag);
            this.Controls.Add(this.txtAssetTag);
            this.Controls.Add(this.lblCustomerTag);
            this.Controls.Add(this.txtCustomerTag);
            this.Controls.Add(this.chkOnlyATandP1);
            this.Controls.Add(this.chkOnlyValid);
            this.Controls.Add(this.chkOnlyInvalid);
            this.Controls.Add(this.btnRefresh);
            this.Controls.Add(this.grdAuditTrails);
            this.Controls.Add(this.lblCount);
            this.Controls.Add(this.btnColumns);
            this.Controls.Add(this.btnExport);
            this.Controls.Add(this.btnClose);
            this.Font = new Font("Segoe UI", 9.75F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.MinimumSize = new Size(700, 400);
            this.Name = "AuditTrailsDialog";
            this.StartPosition = FormStartPosition.CenterParent;
            this.Text = "Audit Trails";
            ((System.ComponentModel.ISupportInitialize)(this.grdAuditTrails)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
