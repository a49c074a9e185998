using System;

namespace PeldaZo.Cradle
{
    /// <summary>
    /// Represents a session between the PC running the PeldaZo RouteBook software and an Economy key 
    /// that was just plugged into a cradle.
    /// </summary>
    public sealed class EconomySession : Session
    {
        #region Public Methods

        /// <summary>
        /// Only messages that are not 7 bytes long are considered, so AutoTraq initial messages are
        /// never taken as Economy keys. Validation reads bytes 0 to 7, so the buffer needs at least
        /// 8 bytes.
        /// </summary>
        public static Session Initializer(byte[] readBuffer, ISessionHost host)
        {
            if (readBuffer.Length != 7 && ValidateEconomyKeyMessage(readBuffer))
            {
                return new EconomySession(host);
            }
            return null;
        }

        #endregion Public Methods

        #region Constructors

        protected EconomySession(ISessionHost host) : base(host) { }

        #endregion Constructors

        #region Base Class Overrides

        /// <summary>
        /// Determines whether this session subtype is capable of processing the specified fob communication 
        /// intial message suitably.
        /// </summary>
        protected override bool CanHandleInitialFobMessage(byte[] readBuffer)
        {
            return readBuffer.Length != 7 && ValidateEconomyKeyMessage(readBuffer);
        }

        /// <summary>
        /// Handles the specified initial fob communication data that was sent by a fob upon it being plugged
        /// into a cradle.
        /// </summary>
        protected override bool HandleInitialFobMessage(byte[] readBuffer)
        {
            byte[] buffer = new byte[8];
            // Only the first 8 bytes are used. The 4 key code bytes are followed by 4 check bytes.
            Array.Copy(readBuffer, buffer, 8);

            CommandCompleteMode commandCompleteMode = CommandCompleteMode.Error;            
            // The session ends after the initial message in both cases, because Economy keys
            // answer no commands.
            if (ValidateEconomyKeyMessage(buffer))
            {                
                byte[] keyBytes = new byte[4];
                Array.Copy(buffer, 0, keyBytes, 0, 4);

                this.CurrentFobInfo = FobFactory.FobInfoFromBytes(keyBytes, FobTypeFactory.Economy);
                this.CurrentFobInfoPartsAvailable = FobInfoParts.KeyCode;

                _sessionHost.SESSION_HOST_NOTIFY_FOBINFORMATION_AVAILABLE(this, FobInfoParts.KeyCode);                

                commandCompleteMode = CommandCompleteMode.Success;
            }
            else
            {
                _sessionHost.SESSION_HOST_NOTIFY_SESSION_ERROR(this, ErrorMessage.InvalidInitialMessageReceived);
                commandCompleteMode = CommandCompleteMode.Error;
            }

            _sessionHost.SESSION_HOST_NOTIFY_COMMAND_COMPLETE(this, base.CurrentCommand, commandCompleteMode, CradleCommand.EndSession);

            return true;
        }

        /// <summary>
        /// Called by the base class Session.ProcessFobCommunicationData imlementation to give
        /// the implementation of this subtype a chance to handle data buffers sent by the fob
        /// in response to its commands.
        /// </summary>
        /// <param name="readBuffer">Buffer received from the fob.</param>
        /// <returns>A value of TRUE should be returned if the message was handled and understood as
        /// a response to a command. A value of FALSE should be returned if the message cannot be
        /// understood by the implementation (in which case the base class will attempt to call
        /// other session subtype implementations that may be loaded to see if they can do anything with it).</returns>
        protected override bool HandleCommandComplete(byte[] readBuffer)
        {
            return false; //Economy keys don't return anything in response to any commands.
        }

        protected override bool HandleCommandTimeout()
        {            
            return false;
        }

        #endregion Base Class Overrides

        #region Helper Static Methods

        private static bool ValidateEconomyKeyMessage(byte[] buffer)
        {
            // Each check byte must equal a key byte XOR a fixed mask. For example, byte 0 = 0x10
            // requires byte 5 = 0x10 ^ 0x23 = 0x33.
            if (((buffer[4] ^ 0x45) == buffer[2]) && ((buffer[5] ^ 0x23) == buffer[0]) && ((buffer[6] ^ 0x12) == buffer[3]) && ((buffer[7] ^ 0x32) == buffer[1]))
            {
                return true;
            }

            return false;
        }

        #endregion Helper Static Methods
    }
}
