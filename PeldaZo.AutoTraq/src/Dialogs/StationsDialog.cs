/*
 * Reads every station through StationSettings.GetAllStations into the list view, with each item
 * carrying its IStationInfo in Tag. It copies the single selected station into the settings group.
 * On Load the list pre-selects this machine's own station. Refresh and a successful Save reload
 * the list and reselect the same station by ID, so the group shows freshly read values. Save
 * builds a full station record from the controls and writes it with UpdateRemoteStationSettings.
 * Read or write failures are logged and shown in a message box, and the list is left as it was.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using PeldaZo.AutoTraq.DBO;
using PeldaZo.AutoTraq.Logging;
using PeldaZo.AutoTraq.Providers;

namespace PeldaZo.AutoTraq.Dialogs
{
	/// <summary>
	/// Lists the stations of the remote database with their last-seen time, machine, operating
	/// system and version, and edits the settings of the selected one. Saved settings reach the
	/// station on its next remote sync. Purging is shown only: the database keeps it and
	/// UpdateRemoteStationSettings does not write it.
	/// </summary>
	public class StationsDialog : ResizableDialog
	{
		/// <summary>
		/// The index in this array is the override value itself: 0 means no override and 1 to 6 are
		/// the levels. Both combo boxes rely on this when they read and write SelectedIndex.
		/// </summary>
		private static readonly string[] LogLevelNames = new string[] { "(station's own)", "1 - Error", "2 - Warning", "3 - Info", "4 - Info plus", "5 - Verbose", "6 - Verbose plus" };

		private ListView lvStations;
		private ColumnHeader colStation;
		private ColumnHeader colCradle;
		private ColumnHeader colLastSeen;
		private ColumnHeader colMachine;
		private ColumnHeader colOS;
		private ColumnHeader colVersion;
		private GroupBox grpSettings;
		private CheckBox chkUnattended;
		private CheckBox chkAutoPrint;
		private CheckBox chkPurge;
		private Label lblDaysToPurge;
		private NumericUpDown nudDaysToPurge;
		private Label lblDisableDate;
		private DateTimePicker dtpDisableDate;
		private Label lblTimeZone;
		private ComboBox cboTimeZone;
		private Label lblLogLevel;
		private ComboBox cboLogLevel;
		private Label lblCradleLogLevel;
		private ComboBox cboCradleLogLevel;
		private Label lblIsolatedStarts;
		private NumericUpDown nudIsolatedStarts;
		private Button btnRefresh;
		private Button btnSave;
		private Button btnClose;

		public StationsDialog()
		{
			this.InitializeComponent();

			this.cboLogLevel.Items.AddRange(LogLevelNames);
			this.cboCradleLogLevel.Items.AddRange(LogLevelNames);
			// This custom format comes from the current culture so the picker shows a time as well
			// as a date.
			this.dtpDisableDate.CustomFormat = CultureInfo.CurrentCulture.DateTimeFormat.ShortDatePattern + " " + CultureInfo.CurrentCulture.DateTimeFormat.ShortTimePattern;
			// Both stay disabled until exactly one station is selected, and
			// lvStations_SelectedIndexChanged switches them.
			this.grpSettings.Enabled = false;
			this.btnSave.Enabled = false;

			this.Load += this.StationsDialog_Load;
			this.lvStations.SelectedIndexChanged += this.lvStations_SelectedIndexChanged;
			this.btnRefresh.Click += this.btnRefresh_Click;
			this.btnSave.Click += this.btnSave_Click;
		}

		private IStationInfo SelectedStation
		{
			// This is null when nothing is selected. MultiSelect is off, so at most one item can
			// be selected.
			get { return this.lvStations.SelectedItems.Count == 1 ? this.lvStations.SelectedItems[0].Tag as IStationInfo : null; }
		}

		private void StationsDialog_Load(object sender, EventArgs e)
		{
			this.LoadStations(StationSettings.CurrentSettings.StationID);
		}

		private void btnRefresh_Click(object sender, EventArgs e)
		{
			IStationInfo station = this.SelectedStation;
			// With no selection, Guid.Empty matches no station, so the reloaded list has nothing
			// selected and the settings stay disabled.
			this.LoadStations(station != null ? station.StationID : Guid.Empty);
		}

		private void LoadStations(Guid selectStationID)
		{
			IList<IStationInfo> stations;
			try
			{
				stations = StationSettings.GetAllStations();
			}
			catch (Exception ex)
			{
				Log.LogError("STATIONS", "Could not read the stations: {0}", Log.LinePrintException(ex));
				MessageBox.Show(this, "The stations could not be read from the remote database.\r\n\r\n" + ex.Message, "Stations", MessageBoxButtons.OK, MessageBoxIcon.Warning);
				// Returning here keeps the previous items and selection untouched.
				return;
			}

			this.lvStations.BeginUpdate();
			this.lvStations.Items.Clear();
			foreach (IStationInfo station in stations)
			{
				ListViewItem item = new ListViewItem(station.StationName);
				item.SubItems.Add(station.CradleLabel);
				// MinValue marks a station that has never been seen.
				item.SubItems.Add(station.LastSeen == DateTimeOffset.MinValue ? "Never" : station.LastSeen.GetLocalizedShortDateTimeString());
				item.SubItems.Add(station.MachineID);
				item.SubItems.Add(station.OperatingSystem);
				item.SubItems.Add(station.SoftwareVersion);
				item.Tag = station;
				this.lvStations.Items.Add(item);
				if (station.StationID == selectStationID)
				{
					item.Selected = true;
				}
			}
			this.lvStations.EndUpdate();
			// The handler is called directly so the settings group shows the newly read data for
			// the reselected station, whether or not the selection event fired during the reload.
			this.lvStations_SelectedIndexChanged(this, EventArgs.Empty);
		}

		private void lvStations_SelectedIndexChanged(object sender, EventArgs e)
		{
			IStationInfo station = this.SelectedStation;
			this.grpSettings.Enabled = (station != null);
			this.btnSave.Enabled = (station != null);
			if (station == null)
			{
				return;
			}

			this.chkUnattended.Checked = station.ExecuteUnattended;
			this.chkAutoPrint.Checked = station.AutoPrint;
			this.chkPurge.Checked = station.IsPurgeStation;
			// The value is clamped to the control's range of 0 to 100000, because setting Value
			// outside Minimum and Maximum throws.
			this.nudDaysToPurge.Value = Math.Max(this.nudDaysToPurge.Minimum, Math.Min(this.nudDaysToPurge.Maximum, station.DaysToPurge));
			// MaxValue is the station without a disable date; the picker shows the date in the
			// station's own time zone.
			bool hasDisableDate = (station.DisableDate != DateTimeOffset.MaxValue);
			// Without a date, the picker shows today but unchecked, so Save writes MaxValue back.
			this.dtpDisableDate.Value = hasDisableDate ? station.DisableDate.DateTime : DateTime.Today;
			this.dtpDisableDate.Checked = hasDisableDate;

			this.cboTimeZone.Items.Clear();
			// The list is rebuilt on every selection, sorted by base offset and then by ID. The
			// station's zone is selected by matching its ID.
			foreach (TimeZoneInfo zone in TimeZoneInfo.GetSystemTimeZones().OrderBy(z => z.BaseUtcOffset).ThenBy(z => z.Id))
			{
				this.cboTimeZone.Items.Add(new TimeZoneItem(zone));
				if (zone.Id == station.TimeZone.Id)
				{
					this.cboTimeZone.SelectedIndex = this.cboTimeZone.Items.Count - 1;
				}
			}
			// A zone that is not among the system zones is appended and selected, so Save always
			// finds a selected TimeZoneItem.
			if (this.cboTimeZone.SelectedIndex < 0)
			{
				this.cboTimeZone.SelectedIndex = this.cboTimeZone.Items.Add(new TimeZoneItem(station.TimeZone));
			}

			// Zero and below mean no override: the station keeps its own configured level.
			this.cboLogLevel.SelectedIndex = Math.Max(0, Math.Min(LogLevelNames.Length - 1, station.LogLevelOverride));
			// Values are clamped to 0 to 6. For example, a stored 9 shows "6 - Verbose plus" and
			// -1 shows "(station's own)".
			this.cboCradleLogLevel.SelectedIndex = Math.Max(0, Math.Min(LogLevelNames.Length - 1, station.CradleLogLevelOverride));
			// The value is clamped to the 0 to 1000 range so an out-of-range stored count cannot
			// throw.
			this.nudIsolatedStarts.Value = Math.Max(this.nudIsolatedStarts.Minimum, Math.Min(this.nudIsolatedStarts.Maximum, station.IsolatedRestartsAllowed));
		}

		private void btnSave_Click(object sender, EventArgs e)
		{
			IStationInfo station = this.SelectedStation;
			if (station == null)
			{
				return;
			}

			// The cast holds because the combo box always has a TimeZoneItem selected once a
			// station is selected.
			TimeZoneInfo zone = ((TimeZoneItem)this.cboTimeZone.SelectedItem).Zone;
			DateTimeOffset disableDate = DateTimeOffset.MaxValue;
			if (this.dtpDisableDate.Checked)
			{
				// Kind Unspecified makes GetUtcOffset read the picker's clock time as a time in
				// the chosen zone, not the local one. For example, 08:00 with a UTC+01:00 zone
				// becomes 08:00 +01:00, and the zone's daylight rule applies.
				DateTime disableTime = DateTime.SpecifyKind(this.dtpDisableDate.Value, DateTimeKind.Unspecified);
				disableDate = new DateTimeOffset(disableTime, zone.GetUtcOffset(disableTime));
			}

			StationInfoBuilder builder = new StationInfoBuilder();
			builder.SetStationID(station.StationID);
			builder.SetExecuteUnattended(this.chkUnattended.Checked);
			builder.SetAutoPrint(this.chkAutoPrint.Checked);
			// The purge values are copied from the station as it was read, not from the disabled
			// controls.
			builder.SetIsPurgeStation(station.IsPurgeStation);
			builder.SetDaysToPurge(station.DaysToPurge);
			builder.SetDisableDate(disableDate);
			builder.SetTimezone(zone);
			// The selected index is stored directly as the override, with 0 meaning none.
			builder.SetLogLevelOverride(this.cboLogLevel.SelectedIndex);
			builder.SetCradleLogLevelOverride(this.cboCradleLogLevel.SelectedIndex);
			builder.SetIsolatedRestartsAllowed((int)this.nudIsolatedStarts.Value);

			try
			{
				StationSettings.UpdateRemoteStationSettings(station.StationID, builder.Build());
				Log.LogMessage("STATIONS", "Settings of station {0} ({1}) saved.", station.StationName, station.StationID);
			}
			catch (Exception ex)
			{
				Log.LogError("STATIONS", "Could not save the settings of station {0}: {1}", station.StationID, Log.LinePrintException(ex));
				MessageBox.Show(this, "The settings could not be saved to the remote database.\r\n\r\n" + ex.Message, "Stations", MessageBoxButtons.OK, MessageBoxIcon.Warning);
				return;
			}
			// The list is reloaded only after a successful write, and the saved station is
			// reselected so its stored values show.
			this.LoadStations(station.StationID);
		}

		/// <summary>
		/// A time zone as the combo box lists it, by offset and ID (for example "(UTC+01:00)
		/// Europe/Berlin"); Mono's display names are only abbreviations.
		/// </summary>
		private class TimeZoneItem
		{
			public TimeZoneItem(TimeZoneInfo zone)
			{
				this.Zone = zone;
			}

			public TimeZoneInfo Zone { get; private set; }

			public override string ToString()
			{
				TimeSpan offset = this.Zone.BaseUtcOffset;
				// The sign is written separately because the hh:mm format omits it. For example,
				// an offset of -05:30 gives "(UTC-05:30)".
				return string.Format("(UTC{0}{1:hh\\:mm}) {2}", offset < TimeSpan.Zero ? "-" : "+", offset, this.Zone.Id);
			}
		}

		private void InitializeComponent()
		{
			this.lvStations = new ListView();
			this.colStation = new ColumnHeader();
			this.colCradle = new ColumnHeader();
			this.colLastSeen = new ColumnHeader();
			this.colMachine = new ColumnHeader();
			this.colOS = new ColumnHeader();
			this.colVersion = new ColumnHeader();
			this.grpSettings = new GroupBox();
			this.chkUnattended = new CheckBox();
			this.chkAutoPrint = new CheckBox();
			this.chkPurge = new CheckBox();
			this.lblDaysToPurge = new Label();
			this.nudDaysToPurge = new NumericUpDown();
			this.lblDisableDate = new Label();
			this.dtpDisableDate = new DateTimePicker();
			this.lblTimeZone = new Label();
			this.cboTimeZone = new ComboBox();
			this.lblLogLevel = new Label();
			this.cboLogLevel = new ComboBox();
			this.lblCradleLogLevel = new Label();
			this.cboCradleLogLevel = new ComboBox();
			this.lblIsolatedStarts = new Label();
			this.nudIsolatedStarts = new NumericUpDown();
			this.btnRefresh = new Button();
			this.btnSave = new Button();
			this.btnClose = new Button();
			((System.ComponentModel.ISupportInitialize)(this.nudDaysToPurge)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.nudIsolatedStarts)).BeginInit();
			this.grpSettings.SuspendLayout();
			this.SuspendLayout();
			// 
			// lvStations
			// 
			this.lvStations.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
			this.lvStations.Columns.AddRange(new ColumnHeader[] { this.colStation, this.colCradle, this.colLastSeen, this.colMachine, this.colOS, this.colVersion });
			this.lvStations.FullRowSelect = true;
			this.lvStations.HideSelection = false;
			this.lvStations.Location = new Point(12, 12);
			this.lvStations.MultiSelect = false;
			this.lvStations.Name = "lvStations";
			this.lvStations.Size = new Size(776, 200);
			this.lvStations.TabIndex = 0;
			this.lvStations.View = View.Details;
			this.colStation.Text = "Station";
			this.colStation.Width = 140;
			this.colCradle.Text = "Cradle";
			this.colCradle.Width = 90;
			this.colLastSeen.Text = "Last Seen";
			this.colLastSeen.Width = 150;
			this.colMachine.Text = "Machine";
			this.colMachine.Width = 90;
			this.colOS.Text = "Operating System";
			this.colOS.Width = 170;
			this.colVersion.Text = "Version";
			this.colVersion.Width = 120;
			// 
			// grpSettings
			// 
			this.grpSettings.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
			this.grpSettings.Controls.Add(this.chkUnattended);
			this.grpSettings.Controls.Add(this.chkAutoPrint);
			this.grpSettings.Controls.Add(this.chkPurge);
			this.grpSettings.Controls.Add(this.lblDaysToPurge);
			this.grpSettings.Controls.Add(this.nudDaysToPurge);
			this.grpSettings.Controls.Add(this.lblDisableDate);
			this.grpSettings.Controls.Add(this.dtpDisableDate);
			this.grpSettings.Controls.Add(this.lblTimeZone);
			this.grpSettings.Controls.Add(this.cboTimeZone);
			this.grpSettings.Controls.Add(this.lblLogLevel);
			this.grpSettings.Controls.Add(this.cboLogLevel);
			this.grpSettings.Controls.Add(this.lblCradleLogLevel);
			this.grpSettings.Controls.Add(this.cboCradleLogLevel);
			this.grpSettings.Controls.Add(this.lblIsolatedStarts);
			this.grpSettings.Controls.Add(this.nudIsolatedStarts);
			this.grpSettings.Location = new Point(12, 222);
			this.grpSettings.Name = "grpSettings";
			this.grpSettings.Size = new Size(776, 222);
			this.grpSettings.TabIndex = 1;
			this.grpSettings.TabStop = false;
			this.grpSettings.Text = "Settings of the selected station";
			// 
			// chkUnattended
			// 
			this.chkUnattended.Location = new Point(16, 26);
			this.chkUnattended.Name = "chkUnattended";
			this.chkUnattended.Size = new Size(200, 24);
			this.chkUnattended.TabIndex = 0;
			this.chkUnattended.Text = "Run unattended";
			// 
			// chkAutoPrint
			// 
			this.chkAutoPrint.Location = new Point(240, 26);
			this.chkAutoPrint.Name = "chkAutoPrint";
			this.chkAutoPrint.Size = new Size(300, 24);
			this.chkAutoPrint.TabIndex = 1;
			this.chkAutoPrint.Text = "Print uploaded audit trails automatically";
			// 
			// chkPurge
			// 
			this.chkPurge.Enabled = false;
			this.chkPurge.Location = new Point(16, 56);
			this.chkPurge.Name = "chkPurge";
			this.chkPurge.Size = new Size(200, 24);
			this.chkPurge.TabIndex = 2;
			this.chkPurge.Text = "Purge station";
			// 
			// lblDaysToPurge
			// 
			this.lblDaysToPurge.Location = new Point(240, 58);
			this.lblDaysToPurge.Name = "lblDaysToPurge";
			this.lblDaysToPurge.Size = new Size(110, 22);
			this.lblDaysToPurge.Text = "Days to purge:";
			// 
			// nudDaysToPurge
			// 
			this.nudDaysToPurge.Enabled = false;
			this.nudDaysToPurge.Location = new Point(356, 56);
			this.nudDaysToPurge.Maximum = new decimal(new int[] { 100000, 0, 0, 0 });
			this.nudDaysToPurge.Name = "nudDaysToPurge";
			this.nudDaysToPurge.Size = new Size(80, 24);
			this.nudDaysToPurge.TabIndex = 3;
			// 
			// lblDisableDate
			// 
			this.lblDisableDate.Location = new Point(16, 92);
			this.lblDisableDate.Name = "lblDisableDate";
			this.lblDisableDate.Size = new Size(160, 22);
			this.lblDisableDate.Text = "Disable the station on:";
			// 
			// dtpDisableDate
			// 
			this.dtpDisableDate.Format = DateTimePickerFormat.Custom;
			this.dtpDisableDate.Location = new Point(180, 88);
			this.dtpDisableDate.Name = "dtpDisableDate";
			this.dtpDisableDate.ShowCheckBox = true;
			this.dtpDisableDate.Size = new Size(220, 24);
			this.dtpDisableDate.TabIndex = 4;
			// 
			// lblTimeZone
			// 
			this.lblTimeZone.Location = new Point(16, 124);
			this.lblTimeZone.Name = "lblTimeZone";
			this.lblTimeZone.Size = new Size(160, 22);
			this.lblTimeZone.Text = "Time zone:";
			// 
			// cboTimeZone
			// 
			this.cboTimeZone.DropDownStyle = ComboBoxStyle.DropDownList;
			this.cboTimeZone.Location = new Point(180, 120);
			this.cboTimeZone.Name = "cboTimeZone";
			this.cboTimeZone.Size = new Size(420, 24);
			this.cboTimeZone.TabIndex = 5;
			// 
			// lblLogLevel
			// 
			this.lblLogLevel.Location = new Point(16, 156);
			this.lblLogLevel.Name = "lblLogLevel";
			this.lblLogLevel.Size = new Size(160, 22);
			this.lblLogLevel.Text = "Log level:";
			// 
			// cboLogLevel
			// 
			this.cboLogLevel.DropDownStyle = ComboBoxStyle.DropDownList;
			this.cboLogLevel.Location = new Point(180, 152);
			this.cboLogLevel.Name = "cboLogLevel";
			this.cboLogLevel.Size = new Size(170, 24);
			this.cboLogLevel.TabIndex = 6;
			// 
			// lblCradleLogLevel
			// 
			this.lblCradleLogLevel.Location = new Point(370, 156);
			this.lblCradleLogLevel.Name = "lblCradleLogLevel";
			this.lblCradleLogLevel.Size = new Size(120, 22);
			this.lblCradleLogLevel.Text = "Cradle log level:";
			// 
			// cboCradleLogLevel
			// 
			this.cboCradleLogLevel.DropDownStyle = ComboBoxStyle.DropDownList;
			this.cboCradleLogLevel.Location = new Point(494, 152);
			this.cboCradleLogLevel.Name = "cboCradleLogLevel";
			this.cboCradleLogLevel.Size = new Size(170, 24);
			this.cboCradleLogLevel.TabIndex = 7;
			// 
			// lblIsolatedStarts
			// 
			this.lblIsolatedStarts.Location = new Point(16, 188);
			this.lblIsolatedStarts.Name = "lblIsolatedStarts";
			this.lblIsolatedStarts.Size = new Size(160, 22);
			this.lblIsolatedStarts.Text = "Isolated starts allowed:";
			// 
			// nudIsolatedStarts
			// 
			this.nudIsolatedStarts.Location = new Point(180, 184);
			this.nudIsolatedStarts.Maximum = new decimal(new int[] { 1000, 0, 0, 0 });
			this.nudIsolatedStarts.Name = "nudIsolatedStarts";
			this.nudIsolatedStarts.Size = new Size(80, 24);
			this.nudIsolatedStarts.TabIndex = 8;
			// 
			// btnRefresh
			// 
			this.btnRefresh.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
			this.btnRefresh.Location = new Point(12, 456);
			this.btnRefresh.Name = "btnRefresh";
			this.btnRefresh.Size = new Size(92, 30);
			this.btnRefresh.TabIndex = 2;
			this.btnRefresh.Text = "Refresh";
			this.btnRefresh.UseVisualStyleBackColor = true;
			// 
			// btnSave
			// 
			this.btnSave.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
			this.btnSave.Location = new Point(596, 456);
			this.btnSave.Name = "btnSave";
			this.btnSave.Size = new Size(92, 30);
			this.btnSave.TabIndex = 3;
			this.btnSave.Text = "Save";
			this.btnSave.UseVisualStyleBackColor = true;
			// 
			// btnClose
			// 
			this.btnClose.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
			this.btnClose.DialogResult = DialogResult.Cancel;
			this.btnClose.Location = new Point(696, 456);
			this.btnClose.Name = "btnClose";
			this.btnClose.Size = new Size(92, 30);
			this.btnClose.TabIndex = 4;
			this.btnClose.Text = "Close";
			this.btnClose.UseVisualStyleBackColor = true;
			// 
			// StationsDialog
			// 
			this.AutoScaleDimensions = new SizeF(96F, 96F);
			this.AutoScaleMode = AutoScaleMode.Dpi;
			this.CancelButton = this.btnClose;
			this.ClientSize = new Size(800, 498);
			this.Controls.Add(this.lvStations);
			this.Controls.Add(this.grpSettings);
			this.Controls.Add(this.btnRefresh);
			this.Controls.Add(this.btnSave);
			this.Controls.Add(this.btnClose);
			this.Font = new Font("Segoe UI", 9.75F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
			this.MinimumSize = new Size(640, 480);
			this.Name = "StationsDialog";
			this.ShowInTaskbar = false;
			this.StartPosition = FormStartPosition.CenterParent;
			this.Text = "Stations";
			((System.ComponentModel.ISupportInitialize)(this.nudDaysToPurge)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.nudIsolatedStarts)).EndInit();
			this.grpSettings.ResumeLayout(false);
			this.ResumeLayout(false);
		}
	}
}
