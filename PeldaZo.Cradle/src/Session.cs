using System;
using System.Collections.Generic;

using PeldaZo.DBO;
using PeldaZo.DBO.Fobs;
using PeldaZo.DBO.Time;

namespace PeldaZo.Cradle
{
    //
    // Defines the methods a Cradle Session needs to enter a specific mode of fob interaction.
    //
    public interface ICradleSession
    {
        // get the globally unique guid for the currently running session
        Guid SessionID { get; }

        // return when this session started
        DateTimeOffset StartTime { get; }

        // return the cradle command that will be executed
        CradleCommand CurrentCommand { get; }

        /// <summary>
        /// A copy is taken when the command is set, so later changes to the caller's array do not
        /// show up here.
        /// </summary>
        byte[] CurrentCommandBytes { get; }

        // return whether the current command was requested by the user
        Boolean IsCurrentCommandUserRequested { get; }

        // return the current fob info information
        IFobInfo CurrentFobInfo { get; }

        // return the current fob info parts that have been updated during the session
        FobInfoParts CurrentFobInfoPartsAvailable { get; }

        IEnumerable<ErrorMessage> Errors { get; }
    }

    public abstract class Session : ICradleSession
    {
        #region Protected Member Variables

        //
        // the session host we are working with to exchange data with the cradle
        //
        protected ISessionHost _sessionHost;

        #endregion

        #region Private Member Variables

        //
        // used as an internal storage place for this session to hold error messages
        // so the host can query at its convenience
        //
        private List<ErrorMessage> _sessionErrors;

        private FobTypeFactory _fobTypeFactory;

        private FobFactory _fobFactory;

        private TimeProvider _timeProvider;

        private Boolean _factoriesInitialized;

        #endregion

        #region Protected Pure Virtual Methods

        /// <summary>
        /// Called through the internal Invoke wrappers, so subclasses implement these and the
        /// cradle code drives them.
        /// </summary>
        protected abstract Boolean CanHandleInitialFobMessage(byte[] readBuffer);

        protected abstract Boolean HandleInitialFobMessage(byte[] readBuffer);

        protected abstract Boolean HandleCommandComplete(byte[] readBuffer);

        protected abstract Boolean HandleCommandTimeout();

        #endregion

        #region Protected Constructors

        //
        // the constructor that initializes the session to the specified session host
        //
        protected Session(ISessionHost host)
        {
            // create the host link to the Cradle Interface
            _sessionHost = host;

            // Errors are kept for the whole session, so the host can read all of them after it
            // ends.
            _sessionErrors = new List<ErrorMessage>();

            this.SessionID = Guid.NewGuid();
            // This goes through the TimeProvider property, so building a session throws
            // FactoryNotConfiguredException if the factories have not been configured.
            this.StartTime = TimeProvider.GetLocalTime();
            this.CurrentFobInfoPartsAvailable = FobInfoParts.NONE;
        }

        #endregion

        #region Public Properties

        public Guid SessionID { get; private set; }

        public DateTimeOffset StartTime { get; private set; }

        public CradleCommand CurrentCommand { get; private set; }

        public byte[] CurrentCommandBytes { get; private set; }

        public Boolean IsCurrentCommandUserRequested { get; private set; }

        // this variable will be set to non-null if there is currently fob info
        public IFobInfo CurrentFobInfo { get; protected set; }

        // this variable will be set to the parts (or portions) of the fob info that have been updated
        // since the last time it was cleared
        public FobInfoParts CurrentFobInfoPartsAvailable { get; protected set; }

        /// <summary>
        /// Returns the live list, so later errors appear in a sequence the caller already holds.
        /// </summary>
        public IEnumerable<ErrorMessage> Errors
        {
            get
            {
                return _sessionErrors;
            }
        }

        #endregion

        #region Protected Methods

        /// <summary>
        /// The error is recorded before the host is told, so the host can see it in Errors while it
        /// handles the notification.
        /// </summary>
        protected void AddSessionError(ErrorMessage error)
        {
            _sessionErrors.Add(error);
            _sessionHost.SESSION_HOST_NOTIFY_SESSION_ERROR(this, error);
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Looked up once and then cached. The flag is set only after all three are found, so a
        /// failure is retried on the next access.
        /// </summary>
        private void EnsureInitializeFactories()
        {
            if (!_factoriesInitialized)
            {
                _fobTypeFactory = (PeldaZo.DBO.Factories.Repository.GetFactory(typeof(FobTypeFactory)) as FobTypeFactory);
                if (_fobTypeFactory == null)
                    throw new FactoryNotConfiguredException("The fob type factory was not configured by the application, or it was not of the correct type (required type is PeldaZo.DBO.Fobs.FobTypeFactory)", typeof(FobTypeFactory));

                _fobFactory = (PeldaZo.DBO.Factories.Repository.GetFactory(typeof(FobFactory)) as FobFactory);
                if (_fobFactory == null)
                    throw new FactoryNotConfiguredException("The fob factory was not configured by the application, or it was not of the correct type (required type is PeldaZo.DBO.Fobls.FobFactory)", typeof(FobFactory));

                _timeProvider = (PeldaZo.DBO.Factories.Repository.GetFactory(typeof(TimeProvider)) as TimeProvider);
                if (_timeProvider == null)
                    throw new FactoryNotConfiguredException("The time provider was not configured by the application, or it was not of the correct type (required type is PeldaZo.DBO.Time.TimeProvider)", typeof(TimeProvider));

                _factoriesInitialized = true;
            }
        }

        #endregion

        #region Internal Pseudo-Private Methods

        // this is here to work around the fact that CanHandleInitialFobMessage is protected in this class
        internal bool InvokeCanHandleInitialFobMessage(byte[] readBuffer)
        {
            return CanHandleInitialFobMessage(readBuffer);
        }

        // this is here to work around the fact that HandleInitialFobMessage is protected in this class
        internal bool InvokeHandleInitialFobMessage(byte[] readBuffer)
        {
            return HandleInitialFobMessage(readBuffer);
        }

        // this is here to work around the fact that HandleCommandComplete is protected in this class
        internal bool InvokeHandleCommandComplete(byte[] readBuffer)
        {
            return HandleCommandComplete(readBuffer);
        }

        // this is here to work around the fact that HandleCommandTimeout is protected in this class
        internal bool InvokeHandleCommandTimeout()
        {
            return HandleCommandTimeout();
        }

        /// <summary>
        /// A null from PrepareCommand records an error and reports completion with EndSession as
        /// the next command, and null is still returned to the caller.
        /// </summary>
        internal byte[] InvokePrepareCommand(CradleCommand command, ICradleCommandParameter cmdParam, Boolean userRequested)
        {
            byte[] cmd = PrepareCommand(command, cmdParam, userRequested);
            if (cmd == null)
            {
                AddSessionError(ErrorMessage.InvalidSessionState);
                _sessionHost.SESSION_HOST_NOTIFY_COMMAND_COMPLETE(this, command, CommandCompleteMode.Error, CradleCommand.EndSession);
            }

            return cmd;
        }

        internal void SetCurrentCommand(CradleCommand command, byte[] commandBytes, bool userRequested)
        {
            CurrentCommand = command;
            // Throws if commandBytes is null.
            CurrentCommandBytes = commandBytes.Clone() as byte[];
            this.IsCurrentCommandUserRequested = userRequested;
        }

        #endregion

        #region Protected Methods

        /// <summary>
        /// The command bytes come first, followed by the serialized parameter when there is one.
        /// For example, 2 command bytes and 3 data bytes give a 5-byte buffer.
        /// </summary>
        protected virtual byte[] PrepareCommand(CradleCommand command, ICradleCommandParameter cmdParam, Boolean userRequested)
        {
            byte[] data = (cmdParam == null ? null : cmdParam.Serialize());

            byte[] buf = new byte[command.CommandBytes.Length + (data == null ? 0 : data.Length)];

            Array.Copy(command.CommandBytes, buf, command.CommandBytes.Length);

            if (data != null)
                Array.Copy(data, 0, buf, command.CommandBytes.Length, data.Length);

            return buf;
        }

        #endregion

        #region Public Properties

        public PeldaZo.DBO.Fobs.FobTypeFactory FobTypeFactory
        {
            get
            {
                EnsureInitializeFactories();
                return _fobTypeFactory;
            }
        }

        public PeldaZo.DBO.Fobs.FobFactory FobFactory
        {
            get
            {
                EnsureInitializeFactories();
                return _fobFactory;
            }
        }

        public PeldaZo.DBO.Time.TimeProvider TimeProvider
        {
            get
            {
                EnsureInitializeFactories();
                return _timeProvider;
            }
        }

        #endregion

        #region System.Object Overrides

        public override int GetHashCode()
        {
            return this.SessionID.GetHashCode();
        }

        /// <summary>
        /// Sessions compare by SessionID only, in line with GetHashCode.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj is Session)
                return SessionID.CompareTo(((Session)obj).SessionID) == 0;
            else
                return false;
        }

        public override string ToString()
        {
            return this.SessionID.ToString();
        }

        #endregion
        
    }
}
