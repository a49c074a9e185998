/*
 * Holds the station's run-time settings as one shared instance, loaded from the local database at
 * construction. It is refreshed either from that database (Reload) or from the remote database
 * (SyncRemotely). Both paths compare the behavioural fields one by one and raise
 * SettingsChangedEvent to weak listeners only when one differed. Registration writes identity data
 * back to the local database, including a machine ID taken from the first fixed disk's volume
 * serial. Static helpers pass station lists and remote setting updates straight to the remote
 * database.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using MELNERA;
using System.IO;
using MELNERA.Events;
using PeldaZo.AutoTraq.DBO;
using PeldaZo.AutoTraq.Logging;
using PeldaZo.AutoTraq.Registration;
using PeldaZo.Cradle;

namespace PeldaZo.AutoTraq.Providers
{
	/// <summary>
	/// This class is now intended to represent the current state of the station at run-time.
	/// </summary>
	public class StationSettings : WeakEventSource, IStationInfo, IStationSettings
	{
		public static readonly string SettingsChangedEvent = "StationSettings.SettingsChangedEvent";
		private static readonly StationSettings _instance = new StationSettings();

		private StationSettings()
			: base(new string[] { SettingsChangedEvent }, Log)
		{
			// Must be set before ReloadInternal, which reads this.TimeZone.Id when comparing
			// against the stored zone.
			this.TimeZone = TimeZoneInfo.Local;
			bool internalChange;
			// The change flag is discarded here because no listener can be attached before the
			// instance exists.
			this.ReloadInternal(out internalChange);
		}

		private static void Log(int level, string message)
		{
			Logging.Log.LogDBO("STATIONSETTINGS", level, message);
		}

		/// <summary>
		/// Returns true only when the local database supplied a settings record. A null record
		/// returns false with nothing assigned; any exception is logged and also returns false.
		/// </summary>
		private bool ReloadInternal(out bool settingsChanged)
		{
			settingsChanged = false;
			try
			{
				string timeZoneID;
				IStationInfo stationSettings = null;
				stationSettings = MockLocalDB.Instance.GetStationSettings(out timeZoneID);
				if (stationSettings != null)
				{
					// Identity fields are copied without affecting settingsChanged.
					this.StationID = stationSettings.StationID;
					this.StationName = stationSettings.StationName;
					this.CradleLabel = stationSettings.CradleLabel;
					this.MachineID = stationSettings.MachineID;
					this.SoftwareLabel = stationSettings.SoftwareLabel;

					settingsChanged |= (this.ExecuteUnattended != stationSettings.ExecuteUnattended);
					this.ExecuteUnattended = stationSettings.ExecuteUnattended;
					settingsChanged |= (this.AutoPrint != stationSettings.AutoPrint);
					this.AutoPrint = stationSettings.AutoPrint;
					settingsChanged |= (this.IsPurgeStation != stationSettings.IsPurgeStation);
					this.IsPurgeStation = stationSettings.IsPurgeStation;
					settingsChanged |= (this.DaysToPurge != stationSettings.DaysToPurge);
					this.DaysToPurge = stationSettings.DaysToPurge;
					settingsChanged |= (this.DisableDate != stationSettings.DisableDate);
					this.DisableDate = stationSettings.DisableDate;
					settingsChanged |= (this.TimeZone.Id != stationSettings.TimeZone.Id);
					this.TimeZone = stationSettings.TimeZone;
					settingsChanged |= (this.LogLevelOverride != stationSettings.LogLevelOverride);
					this.LogLevelOverride = stationSettings.LogLevelOverride;
					// A non-positive override means none is set. The level then comes from the
					// LogLevel app setting, falling back to 2 when that setting is missing,
					// unparsable or below 1, and is stored negated, so a negative value means the
					// level came from configuration. For example, with no setting TryParse yields
					// 0, the fallback gives 2, and LogLevelOverride becomes -2.
					if (this.LogLevelOverride <= 0)
					{
						int configLugLevel;
						int.TryParse(ConfigurationManager.AppSettings["LogLevel"] ?? "", out configLugLevel);
						if (configLugLevel < 1)
						{
							configLugLevel = 2;
						}
						this.LogLevelOverride = -configLugLevel;
					}
					settingsChanged |= this.CradleLogLevelOverride != stationSettings.CradleLogLevelOverride;
					this.CradleLogLevelOverride = stationSettings.CradleLogLevelOverride;
					// Same scheme for the cradle level, except the fallback is the general level.
					// With LogLevelOverride -2 and no CradleLogLevel setting, configLugLevel
					// becomes -Math.Abs(-2) = -2, and CradleLogLevelOverride ends up 2.
					if (this.CradleLogLevelOverride <= 0)
					{
						int configLugLevel;
						int.TryParse(ConfigurationManager.AppSettings["CradleLogLevel"] ?? "", out configLugLevel);
						if (configLugLevel < 1)
						{
							configLugLevel = -Math.Abs(this.LogLevelOverride);
						}
						this.CradleLogLevelOverride = -configLugLevel;
					}
					settingsChanged |= this.IsolatedRestartsAllowed != stationSettings.IsolatedRestartsAllowed;
					this.IsolatedRestartsAllowed = stationSettings.IsolatedRestartsAllowed;

					// The resolved levels are pushed to the logger on every successful load,
					// whether or not anything changed.
					Logging.Log.SetLogLevel(this.LogLevelOverride);
					Logging.Log.SetCradleLogLevel(CradleLogLevelOverride);
					return true;
				}
			}
			catch (Exception ex)
			{
				Logging.Log.LogError("StationSettingsProvider", "Critical Error: Could not load the local station settings from the local database: {0}", Logging.Log.LinePrintException(ex));
			}
			return false;
		}

		/// <summary>
		/// Returns false on a failed load and true otherwise, and notifies listeners only when a
		/// compared field differed.
		/// </summary>
		public bool Reload()
		{
			bool changed = false;
			if (this.ReloadInternal(out changed))
			{
				if (changed)
				{
					this.RaiseSettingsChangedEvent();
				}
				return true;
			}
			return false;
		}

		public static StationSettings CurrentSettings
		{
			get
			{
				return _instance;
			}
		}

		public Guid StationID
		{
			get;
			private set;
		}

		public string StationName
		{
			get;
			private set;
		}

		public string CradleLabel
		{
			get;
			private set;
		}

		public string MachineID
		{
			get;
			private set;
		}

		public string SoftwareLabel
		{
			get;
			private set;
		}

		public bool IsRegistered
		{
			get
			{
				// An empty GUID, the default before any load or registration, means the station is
				// not registered.
				return (this.StationID != Guid.Empty);
			}
		}

		public bool ExecuteUnattended
		{
			get;
			private set;
		}

		public bool AutoPrint
		{
			get;
			private set;
		}

		public bool IsPurgeStation
		{
			get;
			private set;
		}

		public int DaysToPurge
		{
			get;
			private set;
		}

		public DateTimeOffset DisableDate
		{
			get;
			private set;
		}

		public string OperatingSystem
		{
			get
			{
				return Registration.Helper.GetOSNameAndVersion();
			}
		}

		public string SoftwareVersion
		{
			get
			{
				// Built from the entry assembly's version on each read.
				return "AutoTraq " + Assembly.GetEntryAssembly().GetName().Version.ToString();
			}
		}

		/// <summary>
		/// Returns the last seen local time from this station.
		/// NOTE: This is returned when the station information is retrieved from
		/// the database, however it is never written to the database, and this
		/// property is meaningless any time the instance is created locally.
		/// This property is intended only for use by other external providers
		/// to report "last seen" information regarding stations.
		/// </summary>
		public DateTimeOffset LastSeen
		{
			get;
			private set;
		}

		public TimeZoneInfo TimeZone
		{
			get;
			private set;
		}

		public int LogLevelOverride
		{
			get;
			private set;
		}

		public int CradleLogLevelOverride
		{
			get;
			private set;
		}

		public int IsolatedRestartsAllowed
		{
			get;
			private set;
		}
		/// <summary>
		/// Win32 call used here only for its volume serial number output; the name and file-system
		/// buffers are required by its signature.
		/// </summary>
		[DllImport("kernel32.dll", CharSet = CharSet.Auto)]
		static extern bool GetVolumeInformation(string Volume,
			StringBuilder VolumeName, uint VolumeNameSize, out uint SerialNumber,
			out uint SerialNumberLength, out uint flags,
			StringBuilder fs, uint fs_size);
		/// <summary>
		/// Walks drives in name order and returns the serial of the first fixed, ready drive for
		/// which GetVolumeInformation succeeds, as eight uppercase hex digits (serial 255 gives
		/// 000000FF). Returns an empty string when no drive qualifies.
		/// </summary>
		public static string GetFirstDiskVolumeLabel()
		{
			var drives = DriveInfo.GetDrives();
			foreach (var drive in drives.OrderBy(d => d.Name))
			{
				if (drive.DriveType == DriveType.Fixed && drive.IsReady)
				{
					// Just return we're using the serial number now.
					uint Serial;
					uint SNLength;
					uint Flags;
					StringBuilder fsn = new StringBuilder(256);
					StringBuilder vlbl = new StringBuilder(256);
					if (GetVolumeInformation(drive.Name, vlbl, (uint)(vlbl.Capacity - 1), out Serial, out SNLength, out Flags, fsn, (uint)(fsn.Capacity - 1)))
					{
						return Serial.ToString("X8");
					}
				}
			}
			return string.Empty;
		}

		/// <summary>
		/// Sets the identity fields, taking MachineID from the disk serial, and persists them
		/// locally with the registration number; no settings-changed event is raised.
		/// </summary>
		public void UpdateRegistration(CradleID cradleId, string cradleLabel, string stationName, string softwareLabel, string regNumber)
		{
			this.StationID = cradleId.Guid;
			this.CradleLabel = cradleLabel;
			this.StationName = stationName;
			this.SoftwareLabel = softwareLabel;
			this.MachineID = GetFirstDiskVolumeLabel();            

			MockLocalDB.Instance.UpdateRegistrationInformation(this, regNumber);
		}

		public void SyncRemotely()
		{
			// Does nothing while the remote connection is believed down.
			if (RemoteConnectionMonitor.Instance.IsConnected)
			{
				bool changed = false;
				IStationInfo stationInfo = null;
				try
				{
					// RegisterStation receives this instance and returns the server's view of the
					// station. If it throws, the monitor is hinted and stationInfo stays null, so
					// nothing is copied or saved.
					stationInfo = MockDB.Instance.RegisterStation(this);
				}
				catch
				{
					// Hint that we lost connection.
					RemoteConnectionMonitor.Instance.HintConnectionLost();
				}
				if (stationInfo != null)
				{
					changed |= (this.ExecuteUnattended != stationInfo.ExecuteUnattended);
					this.ExecuteUnattended = stationInfo.ExecuteUnattended;
					changed |= (this.AutoPrint != stationInfo.AutoPrint);
					this.AutoPrint = stationInfo.AutoPrint;
					changed |= (this.IsPurgeStation != stationInfo.IsPurgeStation);
					this.IsPurgeStation = stationInfo.IsPurgeStation;
					changed |= (this.DaysToPurge != stationInfo.DaysToPurge);
					this.DaysToPurge = stationInfo.DaysToPurge;
					changed |= (this.DisableDate != stationInfo.DisableDate);
					this.DisableDate = stationInfo.DisableDate;
					changed |= (this.TimeZone.Id != stationInfo.TimeZone.Id);
					this.TimeZone = stationInfo.TimeZone;
					// For log levels, only a positive server value counts as a change, yet the
					// server value is assigned either way.
					changed |= (this.LogLevelOverride != stationInfo.LogLevelOverride && stationInfo.LogLevelOverride > 0);
					this.LogLevelOverride = stationInfo.LogLevelOverride;
					changed |= (this.CradleLogLevelOverride != stationInfo.CradleLogLevelOverride && stationInfo.CradleLogLevelOverride > 0);
					this.CradleLogLevelOverride = stationInfo.CradleLogLevelOverride;
					changed |= (this.IsolatedRestartsAllowed != stationInfo.IsolatedRestartsAllowed);
					this.IsolatedRestartsAllowed = stationInfo.IsolatedRestartsAllowed;
					// Values received from the server are written to the local database on every
					// successful sync, so the local record mirrors them.
					MockLocalDB.Instance.UpdateStationSettings(this);
				}
				if (changed)
				{
					this.RaiseSettingsChangedEvent();
				}
			}
		}

		/// <summary>
		/// Passes straight to the remote database with no connection check.
		/// </summary>
		public static IList<IStationInfo> GetAllStations()
		{
			return MockDB.Instance.GetRemoteStations();
		}

		/// <summary>
		/// Like GetAllStations, this goes straight to the remote database without consulting the
		/// connection monitor.
		/// </summary>
		public static void UpdateRemoteStationSettings(Guid stationID, IStationSettings settings)
		{
			MockDB.Instance.UpdateRemoteStation(stationID, settings);
		}

		/// <summary>
		/// Shared by Reload and SyncRemotely to notify weak listeners, such as the station time
		/// provider that forces a remote time update on this event.
		/// </summary>
		protected void RaiseSettingsChangedEvent()
		{
			this.InvokeListenersForWeakEvent(0, new MELNERA.Events.WeakEventArgs(this, SettingsChangedEvent));
		}				
	}
}
