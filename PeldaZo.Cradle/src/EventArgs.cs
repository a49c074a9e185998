/*
 * Event argument types raised around a cradle session. Most derive from the EventArgs class
 * defined here, which carries the Session the event belongs to. CradleStateChangedEventArgs
 * derives from System.EventArgs instead and carries no session. CommandCompleteEventArgs is the
 * only type with public setters, so a handler can choose the next command, its parameter and the
 * delay before it runs; the rest are read-only after construction.
 */
using System;

using PeldaZo.DBO.Fobs;

namespace PeldaZo.Cradle
{
    /// <summary>
    /// Inside this namespace the name EventArgs resolves to this class and hides System.EventArgs,
    /// which is why the base type here and further down is written fully qualified.
    /// </summary>
    public class EventArgs : System.EventArgs
    {
        public EventArgs(Session session)
        {
            this.Session = session;
        }

        public Session Session { get; private set; }

        public override string ToString()
        {
            // Reads Session.SessionID, so an instance built with a null session throws here.
            return string.Format("EventArgs for Session {0}", Session.SessionID);
        }
    }

    public class CommandCompleteEventArgs : EventArgs
    {
        // the parameter the caller must set to have control over which command will be executed next
        public CradleCommand NextCommand { get; set; }

        // the input parameter for the command
        public ICradleCommandParameter NextCommandParameter { get; set; }

        // the parameter that the caller must set to tell the Session how long to wait before sending
        // the next command to the cradle
        public TimeSpan DelayBeforeExecution { get; set; }

        // the way the command completed
        public CommandCompleteMode CompleteMode { get; private set; }

        /// <summary>
        /// NextCommand and the delay are only starting values; handlers may overwrite them through
        /// the public setters, while CompleteMode stays as given.
        /// </summary>
        public CommandCompleteEventArgs(Session session, CradleCommand nextCommand, TimeSpan delay, CommandCompleteMode completeMode)
            : base(session)
        {
            this.NextCommand = nextCommand;
            this.DelayBeforeExecution = delay;
            this.CompleteMode = completeMode;
        }

        /// <summary>
        /// Same as the other constructor with DelayBeforeExecution set to TimeSpan.Zero.
        /// </summary>
        public CommandCompleteEventArgs(Session session, CradleCommand nextCommand, CommandCompleteMode completeMode)
            : this(session, nextCommand, TimeSpan.Zero, completeMode)
        {
        }
    }

    public class CradleStateChangedEventArgs : System.EventArgs
    {
        private readonly CradleState _prevState;
        private readonly CradleState _newState;

        /// <summary>
        /// Takes the new state first and the previous state second; both are CradleState, so
        /// swapped arguments at a call site still compile.
        /// </summary>
        public CradleStateChangedEventArgs(CradleState newState, CradleState previousState)
        {
            _newState = newState;
            _prevState = previousState;
        }

        public CradleState NewState
        {
            get
            {
                return _newState;
            }
        }

        public CradleState PreviousState
        {
            get
            {
                return _prevState;
            }
        }
    }

    public class FobInfoEventArgs : EventArgs
    {
        /// <summary>
        /// NewFobInfoParts is a FobInfoParts value, so it may be a combined set built with the
        /// operators of FobInfoParts rather than a single part.
        /// </summary>
        public FobInfoEventArgs(IFobInfo fi, FobInfoParts newFobInfoParts, object data, Session session)
            : base(session)
        {
            this.FobInfo = fi;
            this.NewFobInfoParts = newFobInfoParts;
            this.Data = data;
        }

        public IFobInfo FobInfo { get; private set; }

        public FobInfoParts NewFobInfoParts { get; private set; }

        public object Data { get; private set; }
    }

    public class OperationTimeoutEventArgs : EventArgs
    {
        private CradleState _lastState;

        public OperationTimeoutEventArgs(CradleState lastState, Session session)
            : base(session)
        {
            _lastState = lastState;
        }

        public CradleState LastState
        {
            get { return _lastState; }
        }
    }

    public class SessionEndEventArgs : EventArgs
    {
        public SessionEndEventArgs(Session session, SessionEndingMode endingmode, ErrorMessage error)
            : base(session)
        {
            this.EndingMode = endingmode;
            this.Error = error;
        }

        public SessionEndingMode EndingMode { get; private set; }

        public ErrorMessage Error { get; private set; }
    }

    public class SessionErrorEventArgs : EventArgs
    {
        public SessionErrorEventArgs(Session session, ErrorMessage error)
            : base(session)
        {
            this.Error = error;
        }

        public ErrorMessage Error { get; private set; }
    }
}
