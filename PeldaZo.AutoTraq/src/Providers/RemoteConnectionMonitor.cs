/*
 * Tracks whether the remote database can be reached and tells weak-event listeners when that state
 * flips. The single shared instance starts a timer whose callback, DoCheckConnection, probes the
 * database and refreshes the last-seen time on success. When the state changes, the callback swaps
 * the timer period (30 s while connected, 10 s while disconnected) and raises
 * RemoteConnectionStateChanged. _SYNCH_OBJECT guards the flag, the period and the timer.
 * HintConnectionLost and MockSimulateDisconnect let other code trigger a check or force the
 * disconnected state.
 */
using System;
using MELNERA.Events;
using PeldaZo.AutoTraq.DBO;
using PeldaZo.AutoTraq.Logging;
using System.Threading;

namespace PeldaZo.AutoTraq.Providers
{
	internal sealed class RemoteConnectionMonitor : WeakEventSource
	{
		public static readonly string RemoteConnectionStateChangedEvent = "RemoteConnectionStateChanged";
		/// <summary>
		/// The constructor starts the polling timer, so creating this single instance begins the
		/// 10-second checks.
		/// </summary>
		private static readonly RemoteConnectionMonitor _instance = new RemoteConnectionMonitor();		
		private Timer _tmrCheckConnection;
		private TimeSpan _connectionCheckFrequency = TimeSpan.FromSeconds(10);
		private object _SYNCH_OBJECT = new object();

		private bool _isInitialized = false;
		private bool _isConnected = false;
		private ManualResetEvent _mreCheckConnection = new ManualResetEvent(true);

		private RemoteConnectionMonitor()
			: base(new string[] { RemoteConnectionStateChangedEvent }, Log)
		{
			this.AllowRemoteConnection = true;
			// The first probe fires after one full period, not immediately; until then, or until
			// HintConnectionLost runs, IsConnected reports false.
			_tmrCheckConnection = new Timer(this.DoCheckConnection, null, _connectionCheckFrequency, _connectionCheckFrequency);
		}

		private static void Log(int level, string message)
		{
			PeldaZo.AutoTraq.Logging.Log.LogDBO("CONNECTION-MONITOR", level, message);
		}

		public static RemoteConnectionMonitor Instance
		{
			get
			{
				return _instance;
			}
		}

		public bool IsConnected
		{
			get
			{
				bool acquiredLock = false;
				bool retVal;
				try
				{
					// Entering with the ref flag lets the finally block release only a lock that
					// was actually taken.
					Monitor.Enter(_SYNCH_OBJECT,ref acquiredLock);
					retVal = _isConnected;
				}
				finally
				{
					if (acquiredLock) { Monitor.Exit(_SYNCH_OBJECT); }
				}
				return retVal;
			}
		}

		public TimeSpan ConnectionCheckFrequency
		{
			get
			{
				bool acquiredLock = false;
				TimeSpan retVal;
				try
				{
					Monitor.Enter(_SYNCH_OBJECT, ref acquiredLock);
					retVal = _connectionCheckFrequency;
				}
				finally
				{
					if (acquiredLock) { Monitor.Exit(_SYNCH_OBJECT); }
				}
				return retVal;
			}
		}

		private void SetLocalOnly()
		{
			this.AllowRemoteConnection = false;
			_isConnected = false;
			_connectionCheckFrequency = TimeSpan.FromSeconds(30);
			if (_tmrCheckConnection != null) { _tmrCheckConnection.Dispose(); }
			_tmrCheckConnection = new Timer(this.DoCheckConnection, null, _connectionCheckFrequency, _connectionCheckFrequency);
			this.InvokeListenersForWeakEvent(0, new WeakEventArgs(this, RemoteConnectionStateChangedEvent));
		}

		public bool AllowRemoteConnection { get; private set; }

		/// <summary>
		/// The first call probes the database synchronously and falls back to local-only mode when
		/// it is unreachable. Later calls queue a background check only while the monitor believes
		/// it is connected, so repeated hints after a disconnect do nothing.
		/// </summary>
		public void HintConnectionLost()
		{
			if (_isConnected || (!_isInitialized))
			{
				if (_isInitialized)
				{
					ThreadPool.QueueUserWorkItem(this.DoCheckConnection);
				}
				else
				{
					_isConnected = MockDB.Instance.CheckDBConnection();
					if (!_isConnected) { this.SetLocalOnly(); }
				}
				_isInitialized = true;
			}
		}

		/// <summary>
		/// Forces the disconnected state and the 10-second cadence, and raises the event even if
		/// the monitor was already disconnected.
		/// </summary>
		public void MockSimulateDisconnect()
		{
			bool acquiredLock = false;
			try
			{
				Monitor.Enter(_SYNCH_OBJECT, ref acquiredLock);
				_isConnected = false;
				_connectionCheckFrequency = TimeSpan.FromSeconds(10);
				if (_tmrCheckConnection != null) { _tmrCheckConnection.Dispose(); }
				_tmrCheckConnection = new Timer(this.DoCheckConnection, null, _connectionCheckFrequency, _connectionCheckFrequency);
			}
			finally
			{
				if (acquiredLock) { Monitor.Exit(_SYNCH_OBJECT); }
			}
			this.InvokeListenersForWeakEvent(0, new WeakEventArgs(this, RemoteConnectionStateChangedEvent));
		}

		/// <summary>
		/// Runs on timer and thread-pool threads; if the lock cannot be taken within 200 ms, this
		/// probe is skipped and the next tick tries again.
		/// </summary>
		private void DoCheckConnection(object state)
		{
			bool acquiredLock = false;
			bool changed = false;
			try
			{
				if (Monitor.TryEnter(_SYNCH_OBJECT, TimeSpan.FromMilliseconds(200)))
				{
					acquiredLock = true;
					bool isConnected = MockDB.Instance.CheckDBConnection();
					if (isConnected)
					{
						try
						{
							DateTimeOffset lastSeen = MockDB.Instance.UpdateLastSeen();
							if (lastSeen != DateTimeOffset.MinValue)
							{
								UsersInfoProvider.Current.UpdateLastSeen(lastSeen);
							}
						}
						catch (Exception)
						{
							// A failure while updating last seen triggers a second probe: if the
							// connection is gone, the error counts as a disconnect without
							// logging; otherwise it is logged and the state stays connected.
							isConnected = MockDB.Instance.CheckDBConnection();
							if (isConnected)
							{
								PeldaZo.AutoTraq.Logging.Log.LogError("AUTOTRAQ.APP", "Error updating the \"Last Seen\" timing information in the remote database");
							}
						}
					}
					// The timer is rebuilt only on a state change; for example, going from
					// connected to disconnected shortens the period from 30 s to 10 s.
					if (isConnected != _isConnected)
					{
						_isConnected = isConnected;
						changed = true;
						if (_isConnected)
						{
							_connectionCheckFrequency = TimeSpan.FromSeconds(30);
						}
						else
						{
							_connectionCheckFrequency = TimeSpan.FromSeconds(10);
						}

						if (_tmrCheckConnection != null) { _tmrCheckConnection.Dispose(); }
						_tmrCheckConnection = new Timer(this.DoCheckConnection, null, _connectionCheckFrequency, _connectionCheckFrequency);
					}
				}
			}
			finally
			{
				if (acquiredLock) { Monitor.Exit(_SYNCH_OBJECT); }
			}
			// Listeners are called only after the lock is released, so their code never runs while
			// this probe holds _SYNCH_OBJECT.
			if (changed)
			{
				this.InvokeListenersForWeakEvent(0, new WeakEventArgs(this, RemoteConnectionStateChangedEvent));
			}
		}				
	}
}
