using System;
using System.IO;
using System.IO.Ports;
using System.Threading;
using System.Threading.Tasks;

using PeldaZo.Cradle.Sessions;

namespace PeldaZo.Cradle
{
    /// <summary>
    /// A cradle on one serial port. It owns the port, answers for the cradle's identity, and hosts
    /// the fob sessions: a fob's first message starts a session, and the device then sends the
    /// commands the session asks for, one at a time, and hands each reply back to it.
    ///
    /// The sessions fix the fob's messages and commands. What they leave open about the wire is
    /// decided here, once, and the simulated cradle (stubs/CradleSimulator) follows it:
    ///  - 9600 baud, 8 data bits, no parity, one stop bit, no handshake.
    ///  - Reset: the host sends 1B. The cradle answers with its 6-byte identity message
    ///    15 (NAK), the message type in the high nibble, then the 4 scrambled bytes of its hardware id,
    ///    which CradleDecifer reads. The host acknowledges with the 6-byte reply CradleDecifer makes.
    ///    After that acknowledgement the cradle reports a docked fob once, with the fob's first
    ///    message.
    ///  - A command goes out as its bytes, with nothing added. A frame from the cradle ends when the
    ///    expected number of bytes has arrived, or when the line stays quiet for 50 ms.
    /// </summary>
    public class CradleDevice : ISessionHost
    {
        #region Wire Constants

        private const int BAUD_RATE = 9600;
        private const byte RESET_COMMAND = 0x1B;
        private const byte IDENTITY_MESSAGE_START = 0x15;
        private const int IDENTITY_MESSAGE_LENGTH = 6;

        // Standard and AutoTraq fobs send 7 bytes first, Economy fobs 8 (EconomySession reads 8)
        private const int MIN_FOB_MESSAGE_LENGTH = 7;
        private const int MAX_FRAME_LENGTH = 256;

        private static readonly TimeSpan FRAME_GAP = TimeSpan.FromMilliseconds(50);

        // the longest the worker waits on the line before it looks at its stop flag again
        private static readonly TimeSpan POLL_INTERVAL = TimeSpan.FromMilliseconds(200);

        #endregion

        #region Private Member Variables

        // Standard, AutoTraq and Economy first messages exclude each other, so the order only
        // decides who is asked first
        private static readonly SessionInitializer[] _sessionInitializers = new SessionInitializer[]
        {
            StandardFobSession.Initializer,
            ATFobSession.Initializer,
            EconomySession.Initializer
        };

        // The factories the sessions call keep their caches unlocked, so the sessions of all
        // cradles take turns with a fob's first message and with each reply.
        private static readonly object _sessionSynch = new object();

        private readonly object _stateSynch = new object();
        private readonly object _resetSynch = new object();

        private SerialPort _port;
        private Thread _worker;
        private volatile bool _running;
        private CradleState _state = CradleState.NotConnected;

        // the running session, and what it asked for while the device was calling it
        private Session _session;
        private PendingCommand _pending;
        private SessionEndingMode? _endingMode;
        private ErrorMessage _lastError;

        // a fob's first message that arrived while another session was running
        private byte[] _waitingFobMessage;

        // the last reply a session took, and how many retried sends of it may still be answered
        private byte[] _lastReply;
        private int _lateReplies;

        #endregion

        #region Constructors

        // the port is opened by the first reset
        public CradleDevice(string comPort)
        {
            this.COMPort = comPort;
            this.CradleID = CradleID.Unavailable;
        }

        #endregion

        #region Public Properties and Events

        public string COMPort { get; private set; }

        // the identity the cradle gave on its last reset (CradleID.Unavailable before that)
        public CradleID CradleID { get; private set; }

        public CradleState State
        {
            get
            {
                return _state;
            }
        }

        // the session running now, or null
        public ICradleSession CurrentSession
        {
            get
            {
                return _session;
            }
        }

        // Every event but StateChanged is raised on the device's own thread, while the session
        // waits; a CommandComplete handler may change the next command, its parameter and delay.
        public event EventHandler<CradleStateChangedEventArgs> StateChanged;
        public event EventHandler<FobInfoEventArgs> FobInfoAvailable;
        public event EventHandler<CommandCompleteEventArgs> CommandComplete;
        public event EventHandler<OperationTimeoutEventArgs> OperationTimeout;
        public event EventHandler<SessionEndEventArgs> SessionEnd;
        public event EventHandler<SessionErrorEventArgs> SessionError;

        #endregion

        #region Public Methods

        /// <summary>
        /// Opens the port (if needed), resets the cradle and reads its identity, on another thread.
        /// A running session is cancelled. EndResetCradle throws when no cradle answered within
        /// the timeout.
        /// </summary>
        public IAsyncResult BeginResetCradle(AsyncCallback callback, object state, TimeSpan timeout)
        {
            Task task = Task.Factory.StartNew(s => ResetCradle(timeout), state, CancellationToken.None, TaskCreationOptions.None, TaskScheduler.Default);
            if (callback != null)
            {
                task.ContinueWith(t => callback(t), TaskScheduler.Default);
            }
            return task;
        }

        public void EndResetCradle(IAsyncResult ar)
        {
            ((Task)ar).GetAwaiter().GetResult();
        }

        public override string ToString()
        {
            return string.Format("Cradle {0} on {1}", this.CradleID, this.COMPort);
        }

        #endregion

        #region Reset

        private void ResetCradle(TimeSpan timeout)
        {
            lock (_resetSynch)
            {
                StopWorker();
                SetState(CradleState.Resetting);
                try
                {
                    if (_port == null)
                    {
                        _port = new SerialPort(this.COMPort, BAUD_RATE, Parity.None, 8, StopBits.One);
                        _port.Handshake = Handshake.None;
                        _port.Open();
                    }
                    _port.DiscardInBuffer();
                    Write(new byte[] { RESET_COMMAND });

                    byte[] identity = ReadFrame(IDENTITY_MESSAGE_LENGTH, DateTime.UtcNow + timeout);
                    if (identity == null || identity.Length != IDENTITY_MESSAGE_LENGTH || identity[0] != IDENTITY_MESSAGE_START)
                    {
                        throw new TimeoutException(string.Format("No cradle answered the reset on {0}", this.COMPort));
                    }

                    byte[] reply;
                    byte[] cid;
                    CradleDecifer.ProcessMessage(identity, out reply, out cid);
                    Write(reply);

                    this.CradleID = new CradleID(cid, 0);
                    CradleManager.RegisterCradle(this.CradleID.Guid, this.COMPort);
                }
                catch (Exception ex)
                {
                    LogCradleMessage(LogLevel.Info, "Reset failed: {0}", ex.Message);
                    ClosePort();
                    SetState(CradleState.NotConnected);
                    throw;
                }

                LogCradleMessage(LogLevel.InfoPlus, "Cradle reset, id {0}", this.CradleID.HardwareID.ToString("X8"));
                SetState(CradleState.Idle);

                _running = true;
                _worker = new Thread(Run);
                _worker.IsBackground = true;
                _worker.Name = "Cradle " + this.COMPort;
                _worker.Start();
            }
        }

        private void StopWorker()
        {
            _running = false;
            if (_worker != null && _worker != Thread.CurrentThread)
            {
                _worker.Join();
            }
            _worker = null;
        }

        private void ClosePort()
        {
            if (_port != null)
            {
                try
                {
                    _port.Close();
                }
                catch (IOException)
                {
                }
                _port = null;
            }
        }

        #endregion

        #region Session Hosting (the device's thread)

        private void Run()
        {
            while (_running)
            {
                try
                {
                    byte[] frame = _waitingFobMessage ?? ReadFrame(0, DateTime.UtcNow + POLL_INTERVAL);
                    _waitingFobMessage = null;
                    if (frame != null)
                    {
                        StartSession(frame);
                        RunSession();
                    }
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                {
                    // the port is gone (the cradle was unplugged)
                    LogCradleMessage(LogLevel.Error, "Cradle disconnected: {0}", ex.Message);
                    _running = false;
                    ClosePort();
                    CradleManager.Unregister(this.COMPort);
                    if (_session != null)
                    {
                        FinishSession(SessionEndingMode.Error);
                    }
                    SetState(CradleState.NotConnected);
                    return;
                }
                catch (Exception ex)
                {
                    LogCradleMessage(LogLevel.Critical, "Session failed: {0}", ex);
                    if (_session != null)
                    {
                        FinishSession(SessionEndingMode.Exception);
                    }
                }
            }

            if (_session != null)
            {
                FinishSession(SessionEndingMode.UserCancelled);
            }
        }

        private Session CreateSession(byte[] frame)
        {
            if (frame.Length < MIN_FOB_MESSAGE_LENGTH)
            {
                return null;
            }

            foreach (SessionInitializer initializer in _sessionInitializers)
            {
                Session session = initializer(frame, this);
                if (session != null)
                {
                    return session;
                }
            }
            return null;
        }

        private void StartSession(byte[] frame)
        {
            Session session = CreateSession(frame);
            if (session == null)
            {
                LogCradleMessage(LogLevel.Warning, "Ignored a message that starts no session ({0} bytes)", frame.Length);
                return;
            }

            _session = session;
            _pending = null;
            _endingMode = null;
            _lastError = null;
            _lateReplies = 0;
            SetState(CradleState.Busy);
            LogCradleMessage(LogLevel.InfoPlus, "Session {0} started ({1})", session.SessionID, session.GetType().Name);

            lock (_sessionSynch)
            {
                if (!session.InvokeCanHandleInitialFobMessage(frame) || !session.InvokeHandleInitialFobMessage(frame))
                {
                    ReportSessionError(session, ErrorMessage.InvalidInitialMessageReceived);
                    RequestEnd(session, SessionEndingMode.Error);
                }
            }
        }

        // sends what the session asks for until it ends
        private void RunSession()
        {
            while (_session != null && _running)
            {
                if (_endingMode.HasValue)
                {
                    FinishSession(_endingMode.Value);
                    return;
                }

                PendingCommand pending = _pending;
                _pending = null;
                if (pending == null)
                {
                    LogCradleMessage(LogLevel.Error, "The session named no next command");
                    FinishSession(SessionEndingMode.Error);
                    return;
                }

                CommandCompleteEventArgs args = new CommandCompleteEventArgs(_session, pending.NextCommand, pending.Delay, pending.Mode);
                Raise(this.CommandComplete, args);

                if (args.NextCommand == null || args.NextCommand == CradleCommand.EndSession)
                {
                    FinishSession(SessionEndingMode.Normal);
                    return;
                }

                if (args.DelayBeforeExecution > TimeSpan.Zero)
                {
                    Thread.Sleep(args.DelayBeforeExecution);
                }

                // null: the session has already reported the error and asked to end
                byte[] bytes = _session.InvokePrepareCommand(args.NextCommand, args.NextCommandParameter, false);
                if (bytes != null)
                {
                    _session.SetCurrentCommand(args.NextCommand, bytes, false);
                    Execute(args.NextCommand, bytes);
                }
            }
        }

        // sends one command, re-sends it every retry interval, and waits for its reply
        private void Execute(CradleCommand command, byte[] bytes)
        {
            DateTime deadline = DateTime.UtcNow + command.TimeoutDelay;
            DateTime retryAt = command.CanRetry ? DateTime.UtcNow + command.RetryInterval : DateTime.MaxValue;
            int retries = 0;

            Write(bytes);
            while (_running)
            {
                DateTime now = DateTime.UtcNow;
                if (now >= deadline)
                {
                    LogCradleMessage(LogLevel.Warning, "{0} timed out ({1} retries)", command, retries);
                    if (!_session.InvokeHandleCommandTimeout())
                    {
                        Raise(this.OperationTimeout, new OperationTimeoutEventArgs(_state, _session));
                        RequestEnd(_session, SessionEndingMode.CommandTimeout);
                    }
                    return;
                }

                if (now >= retryAt)
                {
                    retries++;
                    retryAt = now + command.RetryInterval;
                    Write(bytes);
                }

                DateTime waitUntil = deadline < retryAt ? deadline : retryAt;
                if (waitUntil > now + POLL_INTERVAL)
                {
                    waitUntil = now + POLL_INTERVAL;
                }

                int maxLength = command.ExpectedResponseLength;
                if (_lateReplies > 0 && _lastReply.Length > maxLength)
                {
                    maxLength = _lastReply.Length;
                }

                byte[] frame = ReadFrame(maxLength, waitUntil);
                if (frame == null || IsLateReply(frame))
                {
                    continue;
                }

                bool handled;
                lock (_sessionSynch)
                {
                    handled = _session.InvokeHandleCommandComplete(frame);
                }
                if (handled)
                {
                    _lastReply = frame;
                    _lateReplies = retries;
                    return;
                }

                // not an answer: a new fob, or a bad message
                if (frame.Length != command.ExpectedResponseLength && CreateSession(frame) != null)
                {
                    LogCradleMessage(LogLevel.Warning, "A new fob answered instead of the session's fob");
                    _waitingFobMessage = frame;
                    RequestEnd(_session, SessionEndingMode.Error);
                    return;
                }
                ReportSessionError(_session, ErrorMessage.InvalidMessageReceived);
            }
        }

        private bool IsLateReply(byte[] frame)
        {
            if (_lateReplies == 0 || frame.Length != _lastReply.Length)
            {
                return false;
            }

            for (int i = 0; i < frame.Length; i++)
            {
                if (frame[i] != _lastReply[i])
                {
                    return false;
                }
            }

            _lateReplies--;
            LogCradleMessage(LogLevel.Verbose, "Dropped a late answer to a retried command");
            return true;
        }

        private void FinishSession(SessionEndingMode mode)
        {
            Session session = _session;
            ErrorMessage error = _lastError;
            _session = null;
            _pending = null;
            _endingMode = null;
            _lastError = null;

            LogCradleMessage(LogLevel.InfoPlus, "Session {0} ended ({1})", session.SessionID, mode);
            try
            {
                Raise(this.SessionEnd, new SessionEndEventArgs(session, mode, error));
            }
            finally
            {
                SetState(_port != null ? CradleState.Idle : CradleState.NotConnected);
            }
        }

        // The session calls back from inside the device's calls. The first next command it names
        // is the one taken; a later one in the same call is logged and dropped.
        private void QueueCommand(Session session, CradleCommand nextCommand, CommandCompleteMode mode, TimeSpan delay)
        {
            if (!ReferenceEquals(session, _session))
            {
                return;
            }

            if (_pending != null)
            {
                LogCradleMessage(LogLevel.Warning, "Dropped next command {0}; {1} was named first", nextCommand, _pending.NextCommand);
                return;
            }

            _pending = new PendingCommand(nextCommand, mode, delay);
        }

        private void RequestEnd(Session session, SessionEndingMode mode)
        {
            if (ReferenceEquals(session, _session) && !_endingMode.HasValue)
            {
                _endingMode = mode;
            }
        }

        private void ReportSessionError(Session session, ErrorMessage error)
        {
            _lastError = error;
            LogCradleMessage(LogLevel.Warning, "Session error: {0}", error);
            Raise(this.SessionError, new SessionErrorEventArgs(session, error));
        }

        #endregion

        #region Port I/O

        private void Write(byte[] bytes)
        {
            CradleManager.LogCradleMessage(this.CradleID.Guid, this.COMPort, _state, "CRADLE", LogLevel.VerbosePlus, bytes, 0, bytes.Length, "TX ");
            _port.Write(bytes, 0, bytes.Length);
        }

        // reads one frame, or returns null when nothing arrives before the deadline
        private byte[] ReadFrame(int expectedLength, DateTime deadline)
        {
            int maxLength = expectedLength > 0 ? expectedLength : MAX_FRAME_LENGTH;
            byte[] buffer = new byte[maxLength];
            int count = 0;

            while (count < maxLength)
            {
                TimeSpan wait = count == 0 ? deadline - DateTime.UtcNow : FRAME_GAP;
                if (wait <= TimeSpan.Zero)
                {
                    return null;
                }

                _port.ReadTimeout = Math.Max(1, (int)wait.TotalMilliseconds);
                try
                {
                    int read = _port.Read(buffer, count, maxLength - count);
                    if (read <= 0)
                    {
                        throw new IOException("The port was closed");
                    }
                    count += read;
                }
                catch (TimeoutException)
                {
                    if (count == 0)
                    {
                        return null;
                    }
                    break;
                }
            }

            byte[] frame = new byte[count];
            Array.Copy(buffer, frame, count);
            CradleManager.LogCradleMessage(this.CradleID.Guid, this.COMPort, _state, "CRADLE", LogLevel.VerbosePlus, frame, 0, count, "RX ");
            return frame;
        }

        #endregion

        #region Helpers

        private void SetState(CradleState newState)
        {
            CradleState previous;
            lock (_stateSynch)
            {
                previous = _state;
                if (previous == newState)
                {
                    return;
                }
                _state = newState;
            }

            Raise(this.StateChanged, new CradleStateChangedEventArgs(newState, previous));
        }

        private void Raise<T>(EventHandler<T> handler, T args)
        {
            if (handler != null)
            {
                handler(this, args);
            }
        }

        private void LogCradleMessage(LogLevel level, string message, params object[] args)
        {
            CradleManager.LogCradleMessage(this.CradleID.Guid, this.COMPort, _state, "CRADLE", level, message, args);
        }

        private class PendingCommand
        {
            internal PendingCommand(CradleCommand nextCommand, CommandCompleteMode mode, TimeSpan delay)
            {
                this.NextCommand = nextCommand;
                this.Mode = mode;
                this.Delay = delay;
            }

            internal CradleCommand NextCommand { get; private set; }

            internal CommandCompleteMode Mode { get; private set; }

            internal TimeSpan Delay { get; private set; }
        }

        #endregion

        #region ISessionHost

        void ISessionHost.SESSION_HOST_ENDSESSION(Session session, SessionEndingMode mode)
        {
            RequestEnd(session, mode);
        }

        void ISessionHost.SESSION_HOST_NOTIFY_FOBINFORMATION_AVAILABLE(Session session, FobInfoParts newFobInfoParts, object data)
        {
            Raise(this.FobInfoAvailable, new FobInfoEventArgs(session.CurrentFobInfo, newFobInfoParts, data, session));
        }

        void ISessionHost.SESSION_HOST_NOTIFY_COMMAND_COMPLETE(Session session, CradleCommand currentCommand, CommandCompleteMode mode, CradleCommand nextCommand)
        {
            QueueCommand(session, nextCommand, mode, TimeSpan.Zero);
        }

        void ISessionHost.SESSION_HOST_NOTIFY_COMMAND_COMPLETE_DELAYED(Session session, CradleCommand currentCommand, CommandCompleteMode mode, CradleCommand nextCommand, TimeSpan desiredDelayBeforeExecute)
        {
            QueueCommand(session, nextCommand, mode, desiredDelayBeforeExecute);
        }

        void ISessionHost.SESSION_HOST_NOTIFY_SESSION_ERROR(Session session, ErrorMessage error)
        {
            ReportSessionError(session, error);
        }

        void ISessionHost.SESSION_HOST_LOG_MESSAGE(Session session, string category, LogLevel level, string message, params object[] args)
        {
            CradleManager.LogSessionMessage(this.CradleID.Guid, this.COMPort, session.SessionID, category, level, message, args);
        }

        #endregion
    }
}
