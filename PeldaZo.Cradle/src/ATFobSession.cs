/*
 * Drives a cradle session with an AutoTraq route or zone fob as a chain of commands. Each response
 * handler stores what it decoded, tells the session host which fob information parts are now
 * available, and names the next command in its completion notice. Starting from the first 7-byte
 * message, the session builds the fob info and, depending on fob type and whether the key is
 * blank, asks for the master ID, refresh year, constraints, AT count and, on newer firmware, the
 * low battery count. It then reads audit trail blocks and clears them. HandleCommandComplete
 * checks length and checksum and dispatches on the current command, while PrepareCommand records
 * what is needed to interpret the reply. A shared ATProperties snapshot gathers timezone, clock
 * offset, firmware and battery data, and downloaded events accumulate in a dictionary keyed by
 * event ID.
 */
using System;
using System.Collections.Generic;
using PeldaZo.Cradle.AuditTrails;
using PeldaZo.DBO;
using PeldaZo.DBO.Audit;
using PeldaZo.DBO.Factories;
using PeldaZo.DBO.Fobs;

namespace PeldaZo.Cradle
{
    /// <summary>
    /// Represents a session between the PC running the PeldaZo RouteBook software and an AutoTraq
    /// fob (route fob or zone fob) plugged into a cradle.
    /// </summary>
    public sealed class ATFobSession : Session
    {
        #region Private Members

        /// <summary>
        /// Snapshot of AutoTraq properties for the fob in the cradle. HandleInitialFobMessage
        /// creates it fresh; the constraints, AT count, low battery and set-constraints handlers
        /// fill it in and push it onto the fob info through FobFactory.UpdateAutoTraqFobProperties
        /// when the fob implements IAutoTraqFob.
        /// </summary>
        private ATProperties _currentATProperties;
        /// <summary>
        /// Constraints decoded from the last GetFobConstraints response, or the fallback built in
        /// the catch block when that response could not be decoded.
        /// </summary>
        private KeyAttributes _currentKeyAttributes;        
        /// <summary>
        /// Serialized bytes of the last SetFobConstraints parameter. PrepareCommand captures them
        /// so the fob's echo can be compared byte by byte in
        /// HandleSetFobConstraintsCommandComplete.
        /// </summary>
        private byte[] _lastSetConstraintsBuffer;
        /// <summary>
        /// Time zone offset sent with the last SetFobConstraints. It is copied into
        /// _currentATProperties only after the fob confirms the write.
        /// </summary>
        private TimeSpan _lastSetConstraintsTimezoneOffset;
        private AuditTrailEventsPreProcessor _auditTrailEventsPreProcessor;
        /// <summary>
        /// Read position for ReadAT. PrepareCommand creates it lazily, HandleATDataReceived
        /// advances it once per block, and it is set back to null when reading ends.
        /// </summary>
        private ATSequencePointer _atSequencePointer;
        /// <summary>
        /// Collects raw audit trail bytes across ReadAT responses until the sequence pointer
        /// signals a complete record set. It is allocated on demand and dropped after each set is
        /// processed.
        /// </summary>
        private byte[] _rawATBuffer;
        /// <summary>
        /// Backing field for the lazily resolved FobConstraintsModeFactory property.
        /// </summary>
        private FobConstraintsModeFactory _fobConstraintsModeFactory;        
        /// <summary>
        /// Stays -1 until a GetRefreshYear response arrives. Its value is passed to the
        /// pre-processor with every record set.
        /// </summary>
        private int _lastFobRefreshYear = -1;
        /// <summary>
        /// Every audit event downloaded during this session, keyed by EventID. An event that
        /// reappears in a later record set is skipped instead of being added twice.
        /// </summary>
        private Dictionary<Guid, IAuditEvent> _downloadedEvents = new Dictionary<Guid, IAuditEvent>();

        #endregion Private Members

        #region Constructors

        /// <summary>
        /// Protected constructor; the static Initializer creates instances after checking the fob's
        /// first message.
        /// </summary>
        protected ATFobSession(ISessionHost host) : base(host) { }

        #endregion Constructors

        #region Public Properties

        /// <summary>
        /// Set only in the zone branch of HandleInitialFobMessage, and true only when the first key
        /// byte is 0x01. It stays false for route fobs.
        /// </summary>
        public bool FobMaybeG1
        {
            get;
            private set;
        }

        /// <summary>
        /// Set only in the zone branch of HandleInitialFobMessage, and true only when the first key
        /// byte is 0x03. It stays false for route fobs.
        /// </summary>
        public bool FobMaybeAC
        {
            get;
            private set;
        }

        /// <summary>
        /// Reset to 0 by each initial message and set from a GetATCount response whose count bytes
        /// are non-zero and in range. A positive value is what sends the session on to ReadAT.
        /// </summary>
        public int CurrentATCount
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets or sets the Audit Trail Events pre-processor instance used to convert raw bytes from the fob into managed DBO objects.
        /// </summary>
        public AuditTrailEventsPreProcessor AuditTrailEventsPreProcessor
        {
            get
            {
                return _auditTrailEventsPreProcessor;
            }
            // Write-once. Assigning while unset, or assigning the same instance again, is
            // accepted. Any different value, including null, after an instance is set is logged as
            // critical and throws InvalidOperationException. If nothing was set before the first
            // record set, HandleATDataReceived installs DefaultAuditTrailsPreProcessor.Instance.
            set
            {
                if (_auditTrailEventsPreProcessor != null && 
                    !object.ReferenceEquals(_auditTrailEventsPreProcessor, value))
                {
                    _sessionHost.SESSION_HOST_LOG_MESSAGE(this, "ATSESSION", LogLevel.Critical, "Error: The audit trails pre-processor was already set for this session!");
                    throw new InvalidOperationException("The audit trails pre-processor was already set for this session!");
                }
                _auditTrailEventsPreProcessor = value;
            }
        }

        #endregion Public Properties

        #region Public Methods

        /// <summary>
        /// Returns the live Values view of the event dictionary. It therefore reflects events added
        /// by later ReadAT responses and holds each EventID once.
        /// </summary>
        public ICollection<IAuditEvent> GetCurrentATEvents()
        {
            return _downloadedEvents.Values;
        }

        /// <summary>
        /// Converts the specified fob constraints into a command parameter that is applicable for being sent to the fob.
        /// </summary>
        public static ICradleCommandParameter ConvertFobConstraintsToCommandParameter(IFobConstraints constraints,
                                                                                        IFobInfo fobInfo,
                                                                                        bool eraseFobIndex,
                                                                                        TimeSpan fobTimeZoneOffset)
        {
            // The returned FobConstraintsCommandParameter is the type PrepareCommand expects for
            // SetFobConstraints. There it reads the time zone offset and serializes the bytes that
            // are later compared with the fob's echo.
            return new FobConstraintsCommandParameter(constraints, fobInfo, eraseFobIndex, fobTimeZoneOffset);
        }

        #endregion Public Methods

        #region Base class (Session) implementation

        /// <summary>
        /// Accepts a 7-byte message whose byte 5 is 2, or is 3 with the high bit of byte 2 set. For
        /// example, byte 5 = 3 with byte 2 = 0x85 passes, but byte 2 = 0x05 does not. Initializer
        /// applies the same test.
        /// </summary>
        protected override bool CanHandleInitialFobMessage(byte[] readBuffer)
        {
            return readBuffer.Length == 7 && (readBuffer[5] == 2 || (readBuffer[5] == 3 && (readBuffer[2] & 0x80) != 0));
        }
        
        protected override bool HandleInitialFobMessage(byte[] readBuffer)
        {
            // The byte sum wraps modulo 256, so the message passes only when all its bytes add up
            // to a multiple of 256. Bytes summing to 0x200 leave 0 and pass; a sum of 0x1FF leaves
            // 0xFF and is rejected.
            byte checkSum = 0;
            for (int i = 0; i < readBuffer.Length; i++)
            {
                checkSum += readBuffer[i];
            }

            if ((checkSum & 0xFF) != 0)
            {
                _sessionHost.SESSION_HOST_LOG_MESSAGE(this, "ATSESSION", LogLevel.Warning, "Checksum failed on initial fob message ({0} bytes)", readBuffer.Length);
                return false;
            }

            IFobType fobType;
            byte[] keyBytes = new byte[4];

            // The four key bytes are readBuffer[1] to readBuffer[4]; byte 0 and the type byte 5
            // are not part of the key.
            Array.Copy(readBuffer, 1, keyBytes, 0, 4);

            //1,2 BYTE
            //A)	0x0102 (bit 8=1, bit 7 =0), Then AutoTraq route fob.                        
            if (readBuffer[5] == 2)
            {
                fobType = FobTypeFactory.AutoTraqRoute;
            }
            //B)	If AutoTraq zone fob, use 0x03 and bit 8 of byte one to be one. 
            //If G1/Military zone fob, use 0x01 for 0x03 and bit8=0. Convert the first two bytes and the lower nibble of the third BYTE as you have.
            else
            {
                // Reached for any type byte other than 2. Under the CanHandleInitialFobMessage
                // test that means 3 with the high bit of readBuffer[2] (now keyBytes[1]) set, and
                // that bit is cleared before the fob info is built. For example, keyBytes[1] =
                // 0x9A becomes 0x1A.
                this.FobMaybeG1 = keyBytes[0] == 0x01;
                this.FobMaybeAC = keyBytes[0] == 0x03;
                keyBytes[1] &= 0x7F; //unset bit 8 of 2nd byte                            
                fobType = FobTypeFactory.AutoTraqZone;
            }

            // Per-fob state (count, properties, available parts) is reset here, before any later
            // command can run.
            this.CurrentATCount = 0;

            this.CurrentFobInfo = FobFactory.FobInfoFromBytes(keyBytes, fobType);

            // Fob info that carries AutoTraq properties seeds the snapshot; otherwise it starts
            // from a placeholder built with TimeSpan.MinValue.
            if (this.CurrentFobInfo is IAutoTraqFobProperties)            
                _currentATProperties = new ATProperties((IAutoTraqFobProperties)this.CurrentFobInfo);
            else
                _currentATProperties = new ATProperties(TimeSpan.MinValue);
            
            // Timezone offset and last upload time hold their minimum values until
            // GetFobConstraints or a confirmed SetFobConstraints fills them in.
            _currentATProperties.FobTimezoneOffset = TimeSpan.MinValue;
            _currentATProperties.LastUploadedConstraintsTime = DateTimeOffset.MinValue;
            // Records when the first message was received. The constraints handler overwrites it
            // with that response's reception time.
            _currentATProperties.LastCommunicationTime = TimeProvider.GetLocalTime();

            this.CurrentFobInfoPartsAvailable = FobInfoParts.KeyCode;

            _sessionHost.SESSION_HOST_NOTIFY_FOBINFORMATION_AVAILABLE(this, FobInfoParts.KeyCode);

            // Picks the next command. Blank keys end the session here, AutoTraq zone fobs ask for
            // the master ID, and route fobs mark MasterID available at once and go straight to the
            // refresh year.
            if (this.CurrentFobInfo.IsBlankKey())
            {   //for blank keys, we've got all the info we need.
                _sessionHost.SESSION_HOST_NOTIFY_COMMAND_COMPLETE(this, base.CurrentCommand, CommandCompleteMode.Success, CradleCommand.EndSession);
            }
            else
            {
                if (fobType == FobTypeFactory.AutoTraqZone)
                {   //for autotraq zone fobs, we need to get the masterid                                
                    _sessionHost.SESSION_HOST_NOTIFY_COMMAND_COMPLETE(this, base.CurrentCommand, CommandCompleteMode.Success, CradleCommand.GetMasterID);
                }
                else
                {   //for route fobs, we don't need a masterID (for now)                
                    this.CurrentFobInfoPartsAvailable |= FobInfoParts.MasterID;
                    _sessionHost.SESSION_HOST_NOTIFY_FOBINFORMATION_AVAILABLE(this, FobInfoParts.MasterID);
                    _sessionHost.SESSION_HOST_NOTIFY_COMMAND_COMPLETE(this, base.CurrentCommand, CommandCompleteMode.Success, CradleCommand.GetRefreshYear);
                }
            }            

            return true;
        }        
        
        protected override bool HandleCommandComplete(byte[] readBuffer)
        {
            // Every response must match the current command's expected length and pass the same
            // wrap-around checksum as the initial message. If either check fails, the method
            // returns false without calling a handler or sending a completion notice.
            if (readBuffer.Length != base.CurrentCommand.ExpectedResponseLength)
            {
                _sessionHost.SESSION_HOST_LOG_MESSAGE(this, "ATSESSION", LogLevel.Warning, "Warning: Received message was {0} bytes long (expected {1})", readBuffer.Length, base.CurrentCommand.ExpectedResponseLength);
                return false;
            }

            byte checkSum = 0;
            for (int i = 0; i < readBuffer.Length; i++)
            {
                checkSum += readBuffer[i];
            }

            if ((checkSum & 0xFF) != 0)
            {
                _sessionHost.SESSION_HOST_LOG_MESSAGE(this, "ATSESSION", LogLevel.Warning, "Warning: Received message with invalid checksum!");
                return false;
            }

            // Dispatch on the current command. Each handler notifies the host of completion and
            // names the next command; a command with no handler here returns false.
            if (base.CurrentCommand == CradleCommand.GetMasterID)
            {
                HandleGetMasterIDCommandComplete(readBuffer);

                return true;
            }

            if (base.CurrentCommand == CradleCommand.GetRefreshYear)
            {
                HandleGetRefreshYearCommandComplete(readBuffer);

                return true;
            }
            
            if (this.CurrentCommand == CradleCommand.GetFobConstraints)
            {
                HandleGetFobConstraintsCommandComplete(readBuffer);

                return true;
            }

            if (this.CurrentCommand == CradleCommand.GetATCount)
            {
                HandleGetATCountCommandComplete(readBuffer);

                return true;
            }

            if (this.CurrentCommand == CradleCommand.GetLowBatteryCount)
            {
                HandleGetLowBatteryCountCommandComplete(readBuffer);

                return true;
            }

            if (this.CurrentCommand == CradleCommand.ClearAT)
            {
                HandleClearATCommandComplete(readBuffer);

                return true;
            }

            if (this.CurrentCommand == CradleCommand.SetFobConstraints)
            {
                HandleSetFobConstraintsCommandComplete(readBuffer);

                return true;
            }            
            
            if (this.CurrentCommand == CradleCommand.ReadAT)
            {
                HandleATDataReceived(readBuffer);

                return true;
            }

            return false;
        }

        protected override bool HandleCommandTimeout()
        {
            //After GetMasterID failed to receive any response we reset the session and
            //let the base Session class treat this fob as an error condition. For 
            //Standard Zone fobs, AutoTraq zone fobs will not respond with the Master ID 
            //and thusly we will be notified of a timeout.            
            if (CurrentCommand == CradleCommand.GetMasterID && !CurrentFobInfo.IsBlankKey())                
            {
                _sessionHost.SESSION_HOST_LOG_MESSAGE(this, "ATSESSION", LogLevel.Info, "Handling command timeout due to incorrectly identifying a Standard Zone fob as AutoTraq Zone");
                // The same encoded bytes are rebuilt as a StandardZone fob, so the host sees the
                // corrected type when the session ends with CommandTimeout. Any other timeout, or
                // a timeout on a blank key, returns false and is left to the base class.
                CurrentFobInfo = FobFactory.FobInfoFromBytes(CurrentFobInfo.EncodedBytes, FobTypeFactory.StandardZone);
                _sessionHost.SESSION_HOST_ENDSESSION(this, SessionEndingMode.CommandTimeout);
                return true;
            }

            return false;
        }        
        
        #endregion Base class (Session) implementation

        #region Command Handlers

        private void HandleGetMasterIDCommandComplete(byte[] readBuffer)
        {            
            //replace 3rd Nibble of byte 0 (only 4 bits) with first Byte (8 Bits)            
            byte[] encodedBytes = this.CurrentFobInfo.EncodedBytes;
            // Response byte 2 becomes key byte 0, and the fob info is rebuilt with the same type
            // from the updated bytes.
            encodedBytes[0] = readBuffer[2];
            this.CurrentFobInfo = FobFactory.FobInfoFromBytes(encodedBytes, this.CurrentFobInfo.Type);

            _sessionHost.SESSION_HOST_LOG_MESSAGE(this, "ATSESSION", LogLevel.InfoPlus, "Received AutoTraq Zone fob MasterID ({0}).", encodedBytes[0]);
            this.CurrentFobInfoPartsAvailable |= FobInfoParts.MasterID;            
            _sessionHost.SESSION_HOST_NOTIFY_FOBINFORMATION_AVAILABLE(this,
                                                                        FobInfoParts.MasterID);

            // Repeats the blank-key test of HandleInitialFobMessage, now on a key that includes
            // the master ID.
            if (this.CurrentFobInfo.IsBlankKey())
            {   //for blank keys, we've got all the info we need.
                _sessionHost.SESSION_HOST_NOTIFY_COMMAND_COMPLETE(this, base.CurrentCommand, CommandCompleteMode.Success, CradleCommand.EndSession);
            }
            else
            {   //for non-blank keys we also need the refresh year
                _sessionHost.SESSION_HOST_NOTIFY_COMMAND_COMPLETE(this, base.CurrentCommand, CommandCompleteMode.Success, CradleCommand.GetRefreshYear);
            }            
        }

        private void HandleGetRefreshYearCommandComplete(byte[] readBuffer)
        {
            // The refresh year comes from byte 11 of the response, converted by
            // CradleDecifer.Convert_BCD2Dec. PrepareCommand refuses ReadAT until RefreshYear is
            // flagged below.
            _lastFobRefreshYear = CradleDecifer.Convert_BCD2Dec(readBuffer[11]);

            _sessionHost.SESSION_HOST_LOG_MESSAGE(this, "ATSESSION", LogLevel.InfoPlus, "Received fob refresh year ({0}).", _lastFobRefreshYear);

            this.CurrentFobInfoPartsAvailable |= FobInfoParts.RefreshYear;
            _sessionHost.SESSION_HOST_NOTIFY_FOBINFORMATION_AVAILABLE(this, 
                FobInfoParts.RefreshYear);

            _sessionHost.SESSION_HOST_NOTIFY_COMMAND_COMPLETE(this, base.CurrentCommand, CommandCompleteMode.Success, CradleCommand.GetFobConstraints);
        }

        private void HandleGetFobConstraintsCommandComplete(byte[] readBuffer)
        {
            // 18-byte work buffer. Response bytes 1 to 17 are copied to the same positions and
            // index 0 stays zero, so both the hash and the deserialize calls below start at offset
            // 1.
            byte[] hashRefreshBuf = new byte[18];
            Array.Copy(readBuffer, 1, hashRefreshBuf, 1, 17);

            CommandCompleteMode commandCompleteMode = CommandCompleteMode.Success;

            _sessionHost.SESSION_HOST_LOG_MESSAGE(this, "ATSESSION", LogLevel.InfoPlus, "Received fob constraints data.");

            // The cast is taken before the try so the properties and reported constraints are
            // pushed only for fobs implementing IAutoTraqFob.
            IAutoTraqFob autoTraqFob = this.CurrentFobInfo as IAutoTraqFob;

            try
            {
                byte[] codedKey = this.CurrentFobInfo.EncodedBytes;

                // For zone fobs, key byte 0 (the master ID set by
                // HandleGetMasterIDCommandComplete) is zeroed in the key passed to HashRefreshMsg.
                if (this.CurrentFobInfo.IsZone())
                {
                    codedKey[0] = 0x00;
                }

                //Record our clock offset via reception time here as it's our best clock available to us at this point
                _currentATProperties.LastCommunicationTime = TimeProvider.GetLocalTime();

                // The constraint bytes go through HashRefreshMsg with the coded key before
                // DererializeConstraintsInfo reads the same buffer. The deserializer then uses the
                // timezone offset chosen just below.
                CradleDecifer.HashRefreshMsg(codedKey, hashRefreshBuf, 1);

                if (this.CurrentFobInfo is IAutoTraqFobProperties)
                {
                    _currentATProperties.FobTimezoneOffset = (this.CurrentFobInfo as IAutoTraqFobProperties).FobTimezoneOffset;                    
                }
                else
                {
                    //if this fob doesn't provide us anything about its timezone (like G1, 
                    //for example, then we'll just use the PC's timezone to reconstruct the
                    //clocks
                    _currentATProperties.FobTimezoneOffset = TimeProvider.GetLocalTime().Offset;
                }

                _currentKeyAttributes = CradleDecifer.DererializeConstraintsInfo(hashRefreshBuf, 1, 
                                                                                _currentATProperties.FobTimezoneOffset,
                                                                                FobConstraintsModeFactory) as KeyAttributes;

                // Clock offset is fob time minus PC reception time. For example, a fob reporting
                // 10:00:05 for a message received at 10:00:00 gives +5 seconds.
                _currentATProperties.FobTimeClockOffset = _currentKeyAttributes.ReportedFobTime - _currentATProperties.LastCommunicationTime;

                this.CurrentFobInfoPartsAvailable |= FobInfoParts.Constraints;
                _sessionHost.SESSION_HOST_NOTIFY_FOBINFORMATION_AVAILABLE(this, 
                    FobInfoParts.Constraints);

                if (autoTraqFob != null)
                {
                    FobFactory.UpdateAutoTraqFobProperties(autoTraqFob, _currentATProperties);
                    // The fob info receives the result of _currentKeyAttributes.Clone() together
                    // with its expiration time, not the session's own instance.
                    FobFactory.UpdateAutoTraqFobReportedConstraints(autoTraqFob, _currentKeyAttributes.Clone(), _currentKeyAttributes.ExpirationTime);
                }
            }
            catch
            {
                // Any exception in the try block lands here. Fallback attributes are built from
                // the factory's TotalAccesses and the current local time, a CorruptedConstraints
                // error is raised, and the command completes with Error, yet the session still
                // moves on to GetATCount.
                _sessionHost.SESSION_HOST_LOG_MESSAGE(this, "ATSESSION", LogLevel.Warning, "Warning: Fob constraints data was corrupted!");

                _currentKeyAttributes = KeyAttributes.Create(_fobConstraintsModeFactory.TotalAccesses,
                                                            0, 0, 0, 0x80, TimeProvider.GetLocalTime(), TimeProvider.GetLocalTime());
                
                _sessionHost.SESSION_HOST_NOTIFY_SESSION_ERROR(this, ErrorMessage.CorruptedConstraints);

                commandCompleteMode = CommandCompleteMode.Error;
            }
            
            _sessionHost.SESSION_HOST_NOTIFY_COMMAND_COMPLETE(this, base.CurrentCommand, commandCompleteMode, CradleCommand.GetATCount);
        }

        private void HandleGetATCountCommandComplete(byte[] readBuffer)
        {            
            CommandCompleteMode commandCompleteMode = CommandCompleteMode.Success;            
            
            // The count is byte 3 times 128 plus byte 2 halved with integer division. For example,
            // byte 3 = 2 and byte 2 = 11 give 256 + 5 = 261. This local value is only logged;
            // CurrentATCount is set below.
            int atCount = readBuffer[3] * 128 + readBuffer[2] / 2;            
            _currentATProperties.FirmwareVersion = readBuffer[4];

            _sessionHost.SESSION_HOST_LOG_MESSAGE(this, "ATSESSION", LogLevel.InfoPlus, 
                "Received AT events count ({0}) and fob firmware version ({1}).", atCount, 
                _currentATProperties.FirmwareVersion);

            FobInfoParts availableParts = FobInfoParts.Version;
            
            //ATcount
            if (readBuffer[2] > 254 && readBuffer[3] > 2)
            {
                _sessionHost.SESSION_HOST_LOG_MESSAGE(this, "ATSESSION", LogLevel.Error, "The AT events count reported by fob is out of range!");                
                AddSessionError(ErrorMessage.ATPointerOutOfRange);
            }
            else if (readBuffer[2] != 0 || readBuffer[3] != 0)
            {
                // Not reached when both count bytes are zero, so CurrentATCount keeps its reset
                // value of 0 and ATCount is not flagged.
                this.CurrentATCount = readBuffer[3] * 128 + readBuffer[2] / 2;
                availableParts |= FobInfoParts.ATCount;
            }

            if (this.CurrentFobInfo is IAutoTraqFob)
            {
                FobFactory.UpdateAutoTraqFobProperties(
                    (IAutoTraqFob)this.CurrentFobInfo,
                    _currentATProperties);
            }

            this.CurrentFobInfoPartsAvailable |= availableParts;

            // Firmware above 17 always queries the low battery count next, and that handler then
            // chooses between ReadAT and EndSession. Older firmware goes to ReadAT only when
            // events are pending.
            CradleCommand nextCommand = CradleCommand.EndSession;

            if (_currentATProperties.FirmwareVersion > 17)
            {
                nextCommand = CradleCommand.GetLowBatteryCount;
            }
            else if (this.CurrentATCount > 0)
            {
                nextCommand = CradleCommand.ReadAT;
            }

            _sessionHost.SESSION_HOST_NOTIFY_FOBINFORMATION_AVAILABLE(this,
                availableParts);

            _sessionHost.SESSION_HOST_NOTIFY_COMMAND_COMPLETE(this, base.CurrentCommand, commandCompleteMode, nextCommand);
        }

        private void HandleGetLowBatteryCountCommandComplete(byte[] readBuffer)
        {
            _sessionHost.SESSION_HOST_LOG_MESSAGE(this, "ATSESSION", LogLevel.InfoPlus, "Received low battery count: " + readBuffer[1].ToString() +
                                                            " (replaces value of " + _currentATProperties.LowBatteryCount.ToString() +
                                                            " in ATProps)");

            // The low battery count is byte 1 of the response and overwrites whatever the snapshot
            // held.
            _currentATProperties.LowBatteryCount = readBuffer[1];

            if (this.CurrentFobInfo is IAutoTraqFob)
            {
                FobFactory.UpdateAutoTraqFobProperties(
                    (IAutoTraqFob)this.CurrentFobInfo,
                    _currentATProperties);
            }

            this.CurrentFobInfoPartsAvailable |= FobInfoParts.LowBatteryIndicator;

            _sessionHost.SESSION_HOST_NOTIFY_FOBINFORMATION_AVAILABLE(this,
                FobInfoParts.LowBatteryIndicator);

            // Makes the same ReadAT-or-EndSession choice that GetATCount makes for firmware 17 and
            // below.
            if (CurrentATCount > 0)
            {
                _sessionHost.SESSION_HOST_NOTIFY_COMMAND_COMPLETE(this, base.CurrentCommand, CommandCompleteMode.Success, CradleCommand.ReadAT);
            }
            else
            {
                _sessionHost.SESSION_HOST_NOTIFY_COMMAND_COMPLETE(this, base.CurrentCommand, CommandCompleteMode.Success, CradleCommand.EndSession);
            }            
        }

        private void HandleClearATCommandComplete(byte[] readBuffer)
        {
            // Only the first byte is checked. Both branches end the session; they differ in
            // completion mode and in the ClearATFailed error.
            if (readBuffer[0] != 0x44) //D
            {
                _sessionHost.SESSION_HOST_LOG_MESSAGE(this, "ATSESSION", LogLevel.Error, "Error: AT Events were NOT cleared from the fob!");
                this.AddSessionError(ErrorMessage.ClearATFailed);
                _sessionHost.SESSION_HOST_NOTIFY_COMMAND_COMPLETE(this, base.CurrentCommand, CommandCompleteMode.Error, CradleCommand.EndSession);
            }
            else
            {
                _sessionHost.SESSION_HOST_LOG_MESSAGE(this, "ATSESSION", LogLevel.Info, "AT Events were cleared from the fob (confirmed).");
                _sessionHost.SESSION_HOST_NOTIFY_COMMAND_COMPLETE(this, base.CurrentCommand, CommandCompleteMode.Success, CradleCommand.EndSession);
            }
        }

        private void HandleATDataReceived(byte[] readBuffer)
        {
            _sessionHost.SESSION_HOST_LOG_MESSAGE(this, "ATSESSION", LogLevel.InfoPlus, "Received AT data at {0}", _atSequencePointer);

            // Allocated on the first block of each record set, because the buffer is set to null
            // after each set is processed and when reading ends.
            if (_rawATBuffer == null)
            {
                _rawATBuffer = new byte[175];
            }

            // copy the buff data to the real buffer
            Array.Copy(readBuffer, 2, _rawATBuffer, _atSequencePointer.BlockNumber * (readBuffer.Length - 3), readBuffer.Length - 3);

            // Reading stops when the pointer value reaches 384 or the first five data bytes are
            // all 0xFF. The buffer and pointer are cleared, ATEvents is flagged and ClearAT
            // follows, so the fob is cleared only after its events were read to the end.
            if (_atSequencePointer.Value == 384 || (readBuffer[2] == 0xFF &&
                                                    readBuffer[3] == 0xFF &&
                                                    readBuffer[4] == 0xFF &&
                                                    readBuffer[5] == 0xFF &&
                                                    readBuffer[6] == 0xFF))
            {
                _rawATBuffer = null;
                _atSequencePointer = null;

                this.CurrentFobInfoPartsAvailable |= FobInfoParts.ATEvents;
                _sessionHost.SESSION_HOST_NOTIFY_FOBINFORMATION_AVAILABLE(this,
                    FobInfoParts.ATEvents);

                _sessionHost.SESSION_HOST_NOTIFY_COMMAND_COMPLETE(this, base.CurrentCommand, CommandCompleteMode.Success, CradleCommand.ClearAT);
                return;
            }
            else
            {
                // When Increment returns true, the collected bytes are processed as a record set
                // now; otherwise the handler just asks for the next ReadAT block.
                if (_atSequencePointer.Increment())
                {
                    //It's time to process these audit trail bytes and make AT event DBO's from them.
                    if (this.AuditTrailEventsPreProcessor == null)
                    {
                        _sessionHost.SESSION_HOST_LOG_MESSAGE(this, "ATSESSION", LogLevel.Info, "No audit trails pre-processor was configured for this session. Setting default pre-processor!");
                        this.AuditTrailEventsPreProcessor = DefaultAuditTrailsPreProcessor.Instance;
                    }

                    // The pre-processor receives the pointer, the raw bytes, the fob info, the
                    // refresh year and the session ID, and returns the events of this record set.
                    IList<IAuditEvent> processedAuditTrails =
                         this.AuditTrailEventsPreProcessor.ProcessRawAuditTrails(_atSequencePointer,
                                                                                _rawATBuffer, this.CurrentFobInfo,
                                                                                _lastFobRefreshYear, this.SessionID);

                    int skippedEvents = 0;
                    foreach (IAuditEvent auditTrail in processedAuditTrails)
                    {
                        // An event whose EventID is already stored is logged as SKIP and counted;
                        // the stored instance is kept.
                        if (!_downloadedEvents.ContainsKey(auditTrail.EventID))
                        {
                            LogAuditTrailEvent(auditTrail, true);
                            _downloadedEvents.Add(auditTrail.EventID, auditTrail);
                        }
                        else
                        {
                            LogAuditTrailEvent(auditTrail, false);
                            skippedEvents+=1;
                        }
                    }

                    _sessionHost.SESSION_HOST_LOG_MESSAGE(this, "ATSESSION", LogLevel.Info, 
                        "Finished processing AT Record-set #{0}. {1} events were skipped because they were already in the list.", _atSequencePointer.Value, skippedEvents);

                    _rawATBuffer = null; // reset for the next read

                    this.CurrentFobInfoPartsAvailable |= FobInfoParts.PartialATEvents;
                    // Only this record set's events travel with PartialATEvents; the full
                    // deduplicated set stays available from GetCurrentATEvents.
                    _sessionHost.SESSION_HOST_NOTIFY_FOBINFORMATION_AVAILABLE(this,
                        FobInfoParts.PartialATEvents, processedAuditTrails);
                    //NOTE: GetCurrentATEvents() will still return the same instances for this fob session                                    
                }
            }

            // Unless reading has ended above, every block, processed or not, completes with ReadAT
            // as the next command.
            _sessionHost.SESSION_HOST_NOTIFY_COMMAND_COMPLETE(this, base.CurrentCommand, CommandCompleteMode.Success, CradleCommand.ReadAT);
        }

        private void HandleSetFobConstraintsCommandComplete(byte[] readBuffer)
        {
            // Starts as confirmed. The checks below run in order (length equal to the sent buffer
            // plus two, first byte 0x63, total length 19, then byte-by-byte echo), and any failure
            // clears the flag.
            bool isConfirmed = true;
            CommandCompleteMode commandCompleteMode = CommandCompleteMode.Success;            
            try
            {
                _sessionHost.SESSION_HOST_LOG_MESSAGE(this, "ATSESSION", LogLevel.InfoPlus, "Received confirmation from fob after setting constraints.");

                //first byte is an Ascii "c" character, next 17 bytes are the constraints (already asserted by similarity of message lengths)
                if (readBuffer.Length != _lastSetConstraintsBuffer.Length + 2)
                {
                    _sessionHost.SESSION_HOST_LOG_MESSAGE(this, "ATSESSION", LogLevel.Warning, "The constraints were not set (read buffer length = {0}, while expected length = {1})",
                                                                    readBuffer.Length, _lastSetConstraintsBuffer.Length);
                    isConfirmed = false;
                }
                else if (readBuffer[0] != 0x63)
                {
                    _sessionHost.SESSION_HOST_LOG_MESSAGE(this, "ATSESSION", LogLevel.Warning, "The confirmation message is invalid (does not start with 0x63)");
                    isConfirmed = false;
                }
                else if (readBuffer.Length != 19)
                {
                    _sessionHost.SESSION_HOST_LOG_MESSAGE(this, "ATSESSION", LogLevel.Warning, "The confirmation message is invalid (not 19 bytes long)");
                    isConfirmed = false;
                }
                else
                {
                    // Sent byte i is compared with response byte i + 1; the first mismatch logs
                    // its index and stops the loop.
                    for (int i = 0; i < _lastSetConstraintsBuffer.Length; i++)
                    {
                        if (readBuffer[i + 1] != _lastSetConstraintsBuffer[i])
                        {
                            isConfirmed = false;
                            _sessionHost.SESSION_HOST_LOG_MESSAGE(this, "ATSESSION", LogLevel.Warning, "The confirmation message is invalid (byte {0} doesn't match)", i);
                            break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception raised while checking the echo counts as not confirmed.
                _sessionHost.SESSION_HOST_LOG_MESSAGE(this, "ATSESSION", LogLevel.Error, "Error validating set constraints confirmation message: {0}", 
                    ex.Message);
                isConfirmed = false;
            }
            
            // Only a confirmed write records the upload time and adopts the timezone offset that
            // was sent. Either way, the session continues with GetATCount.
            if (!isConfirmed)
            {
                _sessionHost.SESSION_HOST_NOTIFY_SESSION_ERROR(this, ErrorMessage.FailedToProgramConstraints);
                commandCompleteMode = CommandCompleteMode.Error;
            }
            else
            {
                _currentATProperties.LastUploadedConstraintsTime = TimeProvider.GetLocalTime();
                _currentATProperties.FobTimezoneOffset = _lastSetConstraintsTimezoneOffset;

                if (this.CurrentFobInfo is IAutoTraqFob)
                {
                    FobFactory.UpdateAutoTraqFobProperties(
                        (IAutoTraqFob)this.CurrentFobInfo,
                        _currentATProperties);
                }
            }

            _sessionHost.SESSION_HOST_NOTIFY_COMMAND_COMPLETE(this, base.CurrentCommand, commandCompleteMode, CradleCommand.GetATCount);
        }

        #endregion Command Handlers

        #region Helper Methods

        protected override byte[] PrepareCommand(CradleCommand command, ICradleCommandParameter cmdParam, bool userRequested)
        {
            if (command == CradleCommand.ReadAT)
            {
                // ReadAT cannot be prepared without the refresh year that event processing needs,
                // so null is returned and no command bytes are produced.
                if ((this.CurrentFobInfoPartsAvailable & FobInfoParts.RefreshYear) == FobInfoParts.NONE)
                {
                    _sessionHost.SESSION_HOST_LOG_MESSAGE(this, "ATSESSION", LogLevel.Error, "Error: Attempted to preparing a ReadAT command but the session state was inconistent (missing refresh year)");
                    return null;
                }

                if (_atSequencePointer == null)
                {
                    _atSequencePointer = new ATSequencePointer();
                }

                // A caller-supplied parameter takes precedence; otherwise the session's own
                // sequence pointer is sent.
                cmdParam = cmdParam ?? _atSequencePointer;
                _sessionHost.SESSION_HOST_LOG_MESSAGE(this, "ATSESSION", LogLevel.Verbose, "Prepared ReadAT command paramter.");
            }
            else if (command == CradleCommand.SetFobConstraints)
            {
                // The offset and serialized bytes are captured before sending, so the confirmation
                // can be checked against them and the offset adopted. This relies on cmdParam
                // being a FobConstraintsCommandParameter, as built by
                // ConvertFobConstraintsToCommandParameter.
                _lastSetConstraintsTimezoneOffset = (cmdParam as FobConstraintsCommandParameter).FobTimezoneOffset;
                _lastSetConstraintsBuffer = cmdParam.Serialize();
                _sessionHost.SESSION_HOST_LOG_MESSAGE(this, "ATSESSION", LogLevel.Verbose, "Preparing Set Constraints command using the command parameter..");
            }

            return base.PrepareCommand(command, cmdParam, userRequested);
        }

        protected FobConstraintsModeFactory FobConstraintsModeFactory
        {
            get
            {
                // Resolved from Repository and cached once found. A null result throws
                // FactoryNotConfiguredException, and because the field stays null the lookup is
                // retried on the next access.
                if (_fobConstraintsModeFactory == null)
                {
                    _fobConstraintsModeFactory = (FobConstraintsModeFactory)Repository.GetFactory(typeof(FobConstraintsModeFactory));
                    if (_fobConstraintsModeFactory == null)
                    {
                        throw new FactoryNotConfiguredException(
                            "The fob constraints mode factory was not configured by the application, or it was not of the correct type (required type is PeldaZo.DBO.Fobs.FobConstraintsModeFactory)",
                            typeof(FobConstraintsModeFactory));
                    }
                }
                return _fobConstraintsModeFactory;
            }
        }

        private void LogAuditTrailEvent(IAuditEvent auditTrail, bool wasAdded)
        {
            // Builds an optional ownership suffix: " (Route Fob: R) ", " (Zone Fob: Z) ", " (Route
            // Fob: R, Zone Fob: Z) ", or empty when the lock is null or has neither fob.
            string lockOwnership = String.Empty;
            if (auditTrail.AccessedLock != null && auditTrail.AccessedLock.RouteFob != null)
            {
                lockOwnership = lockOwnership + " (Route Fob: " + auditTrail.AccessedLock.RouteFob.ToString();
            }
            if (auditTrail.AccessedLock != null && auditTrail.AccessedLock.ZoneFob != null)
            {
                if (lockOwnership != String.Empty)
                {
                    lockOwnership = lockOwnership + ", ";
                }
                else
                {
                    lockOwnership = lockOwnership + " (";
                }
                
                lockOwnership = lockOwnership + "Zone Fob: " + auditTrail.AccessedLock.ZoneFob.ToString();
            }
            if (lockOwnership != String.Empty)
            {
                lockOwnership = lockOwnership + ") ";
            }

            // Placeholder {8} puts ADD or SKIP at the front, matching whether the event was new to
            // _downloadedEvents.
            _sessionHost.SESSION_HOST_LOG_MESSAGE(this, "ATPROCESS", LogLevel.Verbose,
                        "{8} AuditTrailEvent {0} Access Time: {1}, Lock: ID: {2}{3}; Access Fob: {4} ({5}), Access Type: {6} ({7})",
                        auditTrail.EventID, auditTrail.AccessTime, auditTrail.AccessedLock,
                        lockOwnership,
                        auditTrail.AccessFob, (auditTrail.AccessFob.IsAutotraq() ? "AutoTraq" : "Non-AutoTraq"),
                            auditTrail.AccessType, auditTrail.PreProcessingInfo.ToString(), (wasAdded ? "ADD " : "SKIP"));
        }

        #endregion Helper Methods

        #region Helper Static Methods

        /// <summary>
        /// Applies the same test as CanHandleInitialFobMessage. It returns a new session for a
        /// matching first message and null for any other.
        /// </summary>
        public static Session Initializer(byte[] readBuffer, ISessionHost host)
        {
            if (readBuffer.Length == 7 && (readBuffer[5] == 2 || (readBuffer[5] == 3 && (readBuffer[2] & 0x80) != 0)))
            {
                return new ATFobSession(host);
            }

            return null;
        }

        #endregion Helper Static Methods
    }
}
