using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Threading;

namespace PeldaZo.Cradle
{
    // to manage the various Cradles that are running in the system
    public class CradleManager
    {
        #region Private Member Variables

        /// <summary>
        /// Guards the device map, the logger list, the outstanding-operation count and the signal,
        /// so every access to those statics goes through this lock.
        /// </summary>
        private static readonly object _SYNCHOBJ = new object();

        /// <summary>
        /// Counts calls to List so each printed listing carries its own sequence number.
        /// </summary>
        private static int _count = 0;

        // contains a list of the known loggers
        private static List<WeakReference> _loggers = new List<WeakReference>();

        // contains a map of the com port name that a given cradle is watching, and the corresponding cradle itself
        private static Dictionary<String, CradleDeviceInformation> deviceMap = new Dictionary<String, CradleDeviceInformation>();

        // contains the number of enumerate operations that are currently outstanding
        private static int _outstandingEnumerateDevicesOperations = 0;

        // manages the signal used when multiple calls to EnumerateDevices are made while
        // another enumeration is already in progress
        private static ManualResetEvent mre = null;

        #endregion

        /// <summary>
        /// Logging defaults to level 2, so a message goes out only when its level cast to int is 2
        /// or lower, until LogLevel is changed.
        /// </summary>
        static CradleManager()
        {
            // default logging level
            LogLevel = 2;
        }
		
		#region Public Static Methods

        // registers a weak reference to the specified logger
        public static void RegisterLogger(ICradleLogger logger)
        {
            // The removal loop runs backwards so RemoveAt does not shift entries that have not
            // been checked yet.
            lock (_SYNCHOBJ)
            {
                // remove the dead logger references and (any possibility of) duplicates
                for (int i = _loggers.Count - 1; i >= 0; i--)
                {
                    WeakReference wr = _loggers[i];
                    // Dropping any existing entry for the same logger before adding keeps each
                    // logger registered once, so it is never called twice for one message.
                    if (!wr.IsAlive || Object.ReferenceEquals(wr.Target, logger) || Object.ReferenceEquals(wr.Target, null))
                        _loggers.RemoveAt(i);
                }

                // add the logger
                if (logger != null)
                    _loggers.Add(new WeakReference(logger));
            }
        }

        // removes a logger from the list of registered loggers
        public static void UnregisterLogger(ICradleLogger logger)
        {
            // Passing null removes only the dead entries, because a null target matches those and
            // nothing else.
            lock (_SYNCHOBJ)
            {
                // remove the dead logger references and (any possibility of) duplicates  (including the one getting removed)
                for (int i = _loggers.Count - 1; i >= 0; i--)
                {
                    WeakReference wr = _loggers[i];
                    if (!wr.IsAlive || Object.ReferenceEquals(wr.Target, logger) || Object.ReferenceEquals(wr.Target, null))
                        _loggers.RemoveAt(i);
                }
            }
        }

        // enumerates the serial devices present in the system by their com port names
        // Note: Any available cradles will be connected to  as a result of calling this method
        public static string[] EnumerateDevices()
        {
            // The lock spans the whole probe start and the map rebuild, so a callback cannot write
            // to the map until the rebuild is finished.
            lock (_SYNCHOBJ)
            {
                // The event is shared by every caller; a Reset here makes a later caller wait on
                // the new round of probes.
                if (mre == null)
                    mre = new ManualResetEvent(false);
                else
                    mre.Reset();

                // used to build a list of the devices we've found
                List<CradleDeviceInformation> devices = new List<CradleDeviceInformation>();

                // enumerate our com port names
                string[] portNames = SerialPort.GetPortNames();

                // Ports already in the map and not NotConnected are kept without a probe. Each
                // other port adds one to the outstanding count before its reset begins, and the
                // callback takes that one back off.
                if (portNames != null)
                {
                    // since we don't (currently) have any way to verify that a com port is a cradle (and that it is available)
                    // we'll fire up a cradle for each com port - then we'll run a test command to ensure it is correctly connected
                    // to a cradle (it should return a NAK)
                    foreach (String com in portNames)
                    {
                        // did we have this port in our device list previously
                        if ((deviceMap.ContainsKey(com)) && (deviceMap[com].State != CradleState.NotConnected))
                        {
                            // add the previously verified cradle to the list again
                            devices.Add(deviceMap[com]);

                            // continue
                            continue;
                        }

                        // increment the count
                        _outstandingEnumerateDevicesOperations++;
                        
                        // create a cradle for this com port
                        CradleDevice cradle = new CradleDevice(com);

                        // call to test if there is any response from the cradle
                        // our callback will look at the result of the ResetCradle
                        cradle.BeginResetCradle(new AsyncCallback(TestResetCradleCallback_VerifyPort), cradle, TimeSpan.FromMilliseconds(750));
                    }
                }
                else
                {
                    // Guid.Empty and "--" fill the cradle id and port fields, because no port
                    // exists yet for this message.
                    LogCradleMessage(Guid.Empty, "--", CradleState.NotConnected, "INIT", PeldaZo.Cradle.LogLevel.VerbosePlus, "CradleManager - no port names detected");
                }

                // now, rebuild our cradle list
                deviceMap.Clear();
                // The map is cleared and refilled from the kept list only. A callback that ran
                // during this lock has no effect, and a callback that runs after it adds the
                // verified port back.
                foreach (CradleDeviceInformation device in devices)
                {
                    deviceMap.Add(device.Device.COMPort, device);
                }
            }
            
            // may not return right away if there are responses pending from the cradle
            if (_outstandingEnumerateDevicesOperations > 0)
            {
                // This wait is outside the lock so the probe callbacks can take the lock, update
                // the map, and set the event once the count reaches zero.
                mre.WaitOne();
            }
            else
                mre.Set();

            // now, we return the list
            lock (_SYNCHOBJ)
            {
                // Copying the keys under the lock gives a snapshot of the port names. An empty
                // array means no cradle was found.
                string[] ret = new String[deviceMap.Keys.Count];
                deviceMap.Keys.CopyTo(ret, 0);
                return ret;
            }
        }

        /// <summary>
        /// Completion callback for each probe; the cradle arrives through AsyncState. Only this
        /// callback decrements the outstanding count, so if AsyncState is not a CradleDevice the
        /// count never drops and EnumerateDevices keeps waiting.
        /// </summary>
        private static void TestResetCradleCallback_VerifyPort(IAsyncResult ar)
        {
            // don't want this call to fail if for some reason the client does not return the cradle
            CradleDevice t = ar.AsyncState as CradleDevice;
            if (t != null)
            {
                bool verify = false;
                try
                {
                    // A reset that ends without throwing counts as proof that a cradle is on this
                    // port.
                    t.EndResetCradle(ar);
                    // the cradle verified by responding to the reset with a device specific byte stream
                    verify = true;
                }
                catch
                {
                    // any exception signals we could not verify the com port having a cradle attached to it
                }
                finally
                {
                    // don't continue until we signal that we've responded
                    lock (_SYNCHOBJ)
                    {
                        // The map update and the count decrement sit in finally, so a failed probe
                        // still releases the waiting enumerator.
                        if (verify)
                        {
                            // ensure we have this device in our device map
                            if (!deviceMap.ContainsKey(t.COMPort))
                            {
                                deviceMap.Add(t.COMPort, new CradleDeviceInformation(t));
                            }
                            else
                            {
                                // The new probe object replaces any device already stored for this
                                // port.
                                deviceMap[t.COMPort].Device = t;
                            }
                        }
                        else
                        {
                            // ensure we don't have this device in our device map (remove as necessary)
                            if (deviceMap.ContainsKey(t.COMPort))
                            {
                                // A port that fails the probe is dropped, so GetDeviceState
                                // reports NotConnected for it.
                                deviceMap.Remove(t.COMPort);
                            }
                        }

                        // The last probe to finish sets the event, whether or not it verified its
                        // port.
                        _outstandingEnumerateDevicesOperations--;
                        if (_outstandingEnumerateDevicesOperations == 0)
                        {
                            // mre is not null here, because EnumerateDevices creates it before any
                            // probe starts.
                            mre.Set();
                        }
                    }
                }
            }
        }

        // gets the cradle on the first available com port
        // this version allows you to specify the comment member for the cradle
        public static CradleDevice GetDevice(String comment)
        {
            // This runs a full enumeration and can block while probes are pending. The first entry
            // in key order is the one taken.
            string[] available = EnumerateDevices();
            if (available == null || available.Length == 0)
                return null;
            else
                return GetDevice(available[0], comment);
        }

        /// <summary>
        /// Returns the state that the cradle with the specified Com port is in.  Note: EnumerateDevices
        /// must be called first to determine the cradle state.  If the com port has not yet been
        /// enumerated, then the call will return the NotConnected state.
        /// </summary>
        /// <param name="comPort">the com port of the cradle to check</param>
        /// <returns>Cradle State for the specified cradle</returns>
        public static CradleState GetDeviceState(String comPort)
        {
            // A port that has never been seen reports NotConnected instead of throwing.
            CradleState state = CradleState.NotConnected;
            lock (_SYNCHOBJ)
            {
                if (deviceMap.ContainsKey(comPort))
                {
                    state = deviceMap[comPort].State;
                }
            }

            return state;
        }

        // gets the cradle with the specified com port name
        // a new instance of the cradle is created only if the map does not already hold one
        public static CradleDevice GetDevice(String comPort, String comment)
        {
            // Repeated calls for one port return the same stored instance, so callers share the
            // device.
            CradleDevice device = null;

            lock (_SYNCHOBJ)
            {
                // get it from our device map
                if (deviceMap.ContainsKey(comPort))
                {
                    // get the cradle from our map
                    device = deviceMap[comPort].Device;

                    // is it null?
                    if (device == null)
                    {
                        // create a new cradle
                        device = new CradleDevice(comPort);

                        // store it in our map
                        deviceMap[comPort].Device = device;
                    }
                }
                else
                {
                    // create a new cradle
                    device = new CradleDevice(comPort);
                    
                    // ensure we have the cradle in our map
                    if (!deviceMap.ContainsKey(comPort))
                    {
                        // store the cradle in our map
                        deviceMap.Add(comPort, new CradleDeviceInformation(device));
                    }
                    else
                    {
                        // store the cradle in our map
                        deviceMap[comPort].Device = device;
                    }
                }
            }
            
            // A port that was never enumerated is still added to the map here, so it shows up in
            // later listings.
            return device;
        }

        #endregion

        #region Internal Static Methods

        // used to register a Cradle and its com port
        internal static void RegisterCradle(Guid guid, String comPort)
        {
            // Creates a placeholder entry with no device when needed, so the guid can be recorded
            // before any device object exists.
            lock (_SYNCHOBJ)
            {
                // ensure we have the port in our map
                if (!deviceMap.ContainsKey(comPort))
                {
                    deviceMap.Add(comPort, new CradleDeviceInformation(null));
                }

                // set the cradle
                deviceMap[comPort].Guid = guid;
            }
        }

        // used to unregister a Cradle by its com port
        internal static void Unregister(String comPort)
        {
            // The entry is kept but marked NotConnected, so the next EnumerateDevices probes this
            // port again.
            lock (_SYNCHOBJ)
            {
                // ensure we have the port in our map
                if (deviceMap.ContainsKey(comPort))
                {
                    // switch the state
                    deviceMap[comPort].State = CradleState.NotConnected;
                }
            }
        }

        /// <summary>
        /// Writes each map entry to the console, tagged with the call counter, while the lock is
        /// held.
        /// </summary>
        public static void List()
        {
            lock (_SYNCHOBJ)
            {
                _count++;
                Console.WriteLine("------- [Cradle Manager - Begin List Cradles ({0})] -------------------------------", _count);
                foreach (KeyValuePair<String, CradleDeviceInformation> kvp in deviceMap)
                {
                    Console.WriteLine("{0}. {1}  ->  {2}", _count, kvp.Key, kvp.Value);
                }
                Console.WriteLine("------- [Cradle Manager - End List Cradles ({0})] ---------------------------------", _count);
            }
        }

        #region Logging Methods

        /// <summary>
        /// A message is sent only when its level value is less than or equal to this; higher values
        /// mean more detail.
        /// </summary>
        public static int LogLevel { get; set; }

        // sends a message to each registered logger
        internal static void LogCradleMessage(Guid cradleid, String comPort, CradleState state, String category, LogLevel level, String message, params Object[] args)
        {
            // The message is formatted before the level check, so a bad format string throws even
            // when the message would be filtered out.
            String msg = String.Format(message, args);
            if ((int)level <= LogLevel)
            {
                lock (_SYNCHOBJ)
                {
                    // send the message to each registered logger
                    foreach (WeakReference w in _loggers)
                    {
                        // Loggers are called while the lock is held, so a logger that calls back
                        // into CradleManager from another thread would deadlock.
                        if ((w.IsAlive) && (w.Target is ICradleLogger))
                            ((ICradleLogger)w.Target).LogCradleMessage(cradleid, comPort, state, category, level, msg);
                    }
                }
            }
        }

        /// <summary>
        /// Appends up to count bytes starting at offset as uppercase hex pairs. For example, bytes
        /// 0x06 and 0xA1 give "06 A1 ", with a trailing space.
        /// </summary>
        internal static void LogCradleMessage(Guid cradleid, String comPort, CradleState state, String category, LogLevel level, byte[] data, int offset, int count, String message)
        {
            if ((int)level <= LogLevel)
            {
                System.Text.StringBuilder sb = new System.Text.StringBuilder(message);
                // Dump the stream to the debug output stream
                for (int i = 0; (offset + i < data.Length) && (i < count); i++)
                {
                    sb.Append(data[offset + i].ToString("X2"));
                    sb.Append(" ");
                }
                string msg = sb.ToString();

                lock (_SYNCHOBJ)
                {
                    // send the message to each registered logger
                    foreach (WeakReference w in _loggers)
                    {
                        if ((w.IsAlive) && (w.Target is ICradleLogger))
                            ((ICradleLogger)w.Target).LogCradleMessage(cradleid, comPort, state, category, level, msg);
                    }
                }
            }
        }

        // sends a message to each registered logger
        internal static void LogSessionMessage(Guid cradleid, String comPort, Guid sessionid, String category, LogLevel level, String message, params Object[] args)
        {
            // Like the cradle overload, formatting runs before the level check.
            String msg = String.Format(message, args);
            if ((int)level <= LogLevel)
            {
                lock (_SYNCHOBJ)
                {
                    // send the message to each registered logger
                    foreach (WeakReference w in _loggers)
                    {
                        if ((w.IsAlive) && (w.Target is ICradleLogger))
                            ((ICradleLogger)w.Target).LogSessionMessage(cradleid, comPort, sessionid, category, level, msg);
                    }
                }
            }
        }

        #endregion

        #endregion
    }
}
