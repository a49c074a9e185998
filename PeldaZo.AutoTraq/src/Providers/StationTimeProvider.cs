using System;
using MELNERA;
using System.Threading;
using PeldaZo.AutoTraq.Logging;
using MELNERA.Events;
using PeldaZo.DBO.Time;

namespace PeldaZo.AutoTraq.Providers
{
	/// <summary>
	/// Calculates Local Time for the station. The time is periodically synchronized with the Remote/DB server.
	/// </summary>
	public sealed class StationTimeProvider : PeldaZo.DBO.Time.TimeProvider, IWeakEventTarget
	{
		private static readonly StationTimeProvider _instance = new StationTimeProvider();
		private DateTimeOffset _localTime; // The last known time which was synchronized with the remote server.
		private readonly long _internalTickFrequency = 1000; // ms
		private readonly long _resyncDeltaMilliseconds = 2 * 60 * 1000; // ms between synchronizes
		private long _deltaMilliseconds;
		private Timer _tmrQueryTime;
		private ReaderWriterLockSlim _rwlock;
		private System.Diagnostics.Stopwatch sw = new System.Diagnostics.Stopwatch();
		private object _SYNCH_OBJECT = new object();
		private DateTimeOffset _lastDate = DateTimeOffset.MinValue;

		/// <summary>
		/// Starting with the delta at the resync threshold makes the first tick after it query the
		/// server. Until then, the station's clock stands in for the server time.
		/// </summary>
		private StationTimeProvider()
		{
			// Initialized deltaMS causes the first querying of against the database which sets our initial time to match numbers.
			// Afterwards, we increment deltaMS using a timer which increments every second.
			_deltaMilliseconds = _resyncDeltaMilliseconds;
			_localTime = DateTimeOffset.Now.Subtract(TimeSpan.FromMilliseconds(_deltaMilliseconds));
			// Start timer
			_tmrQueryTime = new Timer(UpdateInternal, null, TimeSpan.FromMilliseconds(_internalTickFrequency), TimeSpan.FromMilliseconds(_internalTickFrequency));
			_rwlock = new ReaderWriterLockSlim();
			this.CheckAndLogStationLocalDateChange();
			// Register for events.
			Helper.TryAttachEvent(StationSettings.CurrentSettings, StationSettings.SettingsChangedEvent, this);
		}

		public static StationTimeProvider Instance
		{
			get
			{
				return _instance;
			}
		}

		public override TimeZoneInfo LocalTimeZone
		{
			get
			{
				return StationSettings.CurrentSettings.TimeZone;
			}
		}

		public override DateTimeOffset GetLocalTime()
		{
			_rwlock.EnterReadLock();
			// Current time = last synchronized time plus the milliseconds counted since then.
			// Example: synced at 10:00:00 with delta 3500 gives 10:00:03.5.
			var retVal = _localTime.AddMilliseconds(_deltaMilliseconds);
			_rwlock.ExitReadLock();
			return retVal;
		}

		public override DateTimeOffset GetUTCTime()
		{
			_rwlock.EnterReadLock();
			var retVal = _localTime.AddMilliseconds(_deltaMilliseconds);
			_rwlock.ExitReadLock();
			return retVal.ToUniversalTime();
		}

		private DateTimeOffset QueryUTCTime()
		{
			if (RemoteConnectionMonitor.Instance.IsConnected)
			{
				DateTimeOffset time = PeldaZo.AutoTraq.DBO.MockDB.Instance.GetServerTimeUTC();
				if (time != DateTimeOffset.MinValue)
				{
					return time;
				}
			}
			return DateTimeOffset.MinValue;
		}

		private void CheckAndLogStationLocalDateChange()
		{
			var now = DateTimeOffset.Now;
			if (now.Date != _lastDate.Date)
			{
				_lastDate = DateTimeOffset.Now.Date;
				Log.LogMessageVerbose(0, "TIME-PROVIDER", "Local station date has changed. The date is now: {0}, {2}/{1}/{3} (UTC Offset: {4})", _lastDate.DayOfWeek, _lastDate.Day, _lastDate.Month, _lastDate.Year, _lastDate.Offset);
			}
		}

		/// <summary>
		/// This function is called once every second.
		/// </summary>
		/// <param name="state"></param>
		private void UpdateInternal(object state)
		{
			// While this function could potentially encounter a "deadlock" while waiting to acquire a write lock,
			// that is a probabilistically improbable scenario which would almost certainly never happen as we aren't
			// doing long 
			bool acquiredLockMonitor = false;
			bool updatedInRespectToLocalDB = false;
			try
			{
				// Skips the remote query when another update holds the lock, but the tick below is
				// still counted, so the clock keeps advancing.
				if (Monitor.TryEnter(_SYNCH_OBJECT, TimeSpan.FromMilliseconds(10)))
				{
					acquiredLockMonitor = true;
					_rwlock.EnterReadLock();
					// Resyncs only after more than 2 minutes (120000 ms) of counted ticks, and
					// only while connected.
					if ((_deltaMilliseconds > _resyncDeltaMilliseconds) && RemoteConnectionMonitor.Instance.IsConnected)
					{
						// While we have a read lock, let's check to see if the local date has changed, and log it.
						this.CheckAndLogStationLocalDateChange();
						_rwlock.ExitReadLock();
						try
						{
							// The stopwatch measures the round trip. After a sync the delta
							// restarts at the query's duration, not at zero.
							sw.Restart();
							DateTimeOffset time = QueryUTCTime();
							if (time != DateTimeOffset.MinValue)
							{
								updatedInRespectToLocalDB = true;
								sw.Stop();
								_rwlock.EnterWriteLock();
								_localTime = TimeZoneInfo.ConvertTime(time, StationSettings.CurrentSettings.TimeZone);
								_deltaMilliseconds = sw.ElapsedMilliseconds;
								_rwlock.ExitWriteLock();
							}
						}
						catch
						{
							// Hint that we lost connection.
							RemoteConnectionMonitor.Instance.HintConnectionLost();
						}
					}
					else
					{
						_rwlock.ExitReadLock();
					}
				}
			}
			finally
			{
				if (acquiredLockMonitor)
				{
					sw.Reset();
					Monitor.Exit(_SYNCH_OBJECT);
				}
			}
			// One tick adds 1000 ms whenever no sync happened this tick. Accuracy depends on the
			// timer firing roughly once a second.
			if (!updatedInRespectToLocalDB)
			{
				_rwlock.EnterWriteLock();
				_deltaMilliseconds += _internalTickFrequency;
				_rwlock.ExitWriteLock();
			}
		}

		/// <summary>
		/// Queries the server now, regardless of elapsed time. Waits up to 500 ms for the lock.
		/// Returns true only if a server time was applied.
		/// </summary>
		public bool ForceRemoteUpdate()
		{
			bool acquiredLockMonitor = false;
			bool updatedInRespectToLocalDB = false;
			try
			{
				if (Monitor.TryEnter(_SYNCH_OBJECT, TimeSpan.FromMilliseconds(500)))
				{
					acquiredLockMonitor = true;
					sw.Restart();
					DateTimeOffset time = QueryUTCTime();
					if (time != DateTimeOffset.MinValue)
					{
						updatedInRespectToLocalDB = true;
						sw.Stop();
						_rwlock.EnterWriteLock();
						_localTime = TimeZoneInfo.ConvertTime(time, StationSettings.CurrentSettings.TimeZone);
						_deltaMilliseconds = sw.ElapsedMilliseconds;
						_rwlock.ExitWriteLock();
					}
				}
			}
			catch (Exception ex)
			{
				Log.LogError("StationTimeProvider", "Error forcing a remote time update: {0}", Log.LinePrintException(ex));
			}
			finally
			{
				if (acquiredLockMonitor)
				{
					sw.Reset();
					Monitor.Exit(_SYNCH_OBJECT);
				}
			}
			return updatedInRespectToLocalDB;
		}

		#region IWeakEventTarget Members

		public IComparable TargetFriendlyID
		{
			get { return "StationTimeProvider"; }
		}

		public void WeakEventNotification(IWeakEventSource weakSource, string eventName, WeakEventArgs args)
		{
			if (eventName == StationSettings.SettingsChangedEvent)
			{
				// A settings change may carry a new time zone, so the local time is recomputed
				// from the server straight away.
				this.ForceRemoteUpdate();
			}
		}

		#endregion
	}
}
