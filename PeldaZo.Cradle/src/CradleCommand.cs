using System;
using System.Collections.Generic;
using System.Linq;

namespace PeldaZo.Cradle
{
    /// <summary>
    /// An internal implementation of the IAutoTraqFobProperties interface
    /// </summary>
    internal class ATProperties : PeldaZo.DBO.Fobs.IAutoTraqFobProperties
    {
        internal ATProperties(TimeSpan fobTimezoneOffset)
        {
            FobTimezoneOffset = fobTimezoneOffset;
            // MinValue and -1 mark fields not yet read from the fob.
            FobTimeClockOffset = TimeSpan.MinValue;
            LowBatteryCount = -1;
            FirmwareVersion = 0;
            LastCommunicationTime = DateTimeOffset.MinValue;
            LastUploadedConstraintsTime = DateTimeOffset.MinValue;
        }
        /// <summary>
        /// Copies every field from another properties object, so later changes to this copy do not
        /// touch the source.
        /// </summary>
        internal ATProperties(PeldaZo.DBO.Fobs.IAutoTraqFobProperties atProps)
        {
            this.FobTimeClockOffset = atProps.FobTimeClockOffset;
            this.LowBatteryCount = atProps.LowBatteryCount;
            this.FobTimezoneOffset = atProps.FobTimezoneOffset;
            this.LastCommunicationTime = atProps.LastCommunicationTime;
            this.LastUploadedConstraintsTime = atProps.LastUploadedConstraintsTime;
            this.FirmwareVersion = atProps.FirmwareVersion;
        }
        /// <summary>
        /// The firmware revision code
        /// </summary>
        public int FirmwareVersion { get; set; }

        /// <summary>
        /// the low battery count for this fob.
        /// </summary>
        public int LowBatteryCount { get; set; }

        /// <summary>
        /// the clock offset of the autotraq's clock. This is the amount by which it's clock is ahead
        /// of the actual reference time
        /// </summary>
        public TimeSpan FobTimeClockOffset { get; set; }

        /// <summary>
        /// the last time that we communicated with the fob
        /// </summary>
        public DateTimeOffset LastCommunicationTime { get; set; }

        /// <summary>
        /// the last time our lab uploaded constraints in our DB
        /// </summary>
        public DateTimeOffset LastUploadedConstraintsTime { get; set; }

        /// <summary>
        /// the timezone of this fob
        /// </summary>        
        public TimeSpan FobTimezoneOffset { get; set; }
    }

    /// <summary>
    /// Different cradle commands that we can tell the cradle to execute
    /// </summary>
    public class CradleCommand : IComparable<CradleCommand>
    {
        /// <summary>
        /// Shared registry of all commands; the static fields below register in declaration order,
        /// which fixes each CommandIndex.
        /// </summary>
        static Dictionary<string, CradleCommand> _commands = new Dictionary<string, CradleCommand>();

        /// <summary>
        /// tells the cradle to end the current session
        /// </summary>
        public static readonly CradleCommand EndSession =
            RegisterCommand("EndSession", TimeSpan.Zero, TimeSpan.Zero, 0,
                new byte[] { } );

        /// <summary>
        /// The GetMasterID command.
        /// </summary>
        public static readonly CradleCommand GetMasterID =
            RegisterCommand("GetMasterID", TimeSpan.FromMilliseconds(1100.0), TimeSpan.FromMilliseconds(3000.0), 35,
                new byte[] { 0x66, 0x32, 0x52, 0x03, 0x00, 0x00 });

        /// <summary>
        /// The confirm INIT command
        /// </summary>
        public static readonly CradleCommand RquestConfirmInit =
            RegisterCommand("RequestConfirmInit", TimeSpan.FromMilliseconds(1100.0), TimeSpan.FromMilliseconds(5000.0), 10,
                new byte[] { 0x52 });

        /// <summary>
        /// The confirm refresh command
        /// </summary>
        public static readonly CradleCommand GetRefreshYear =
            RegisterCommand("GetRefreshYear", TimeSpan.FromMilliseconds(1100.0), TimeSpan.FromMilliseconds(5000.0), 35,
                new byte[] { 0x66, 0x32, 0x52, 0x03, 0x02, 0x00 });

        
        /// <summary>
        /// Gets the autotraq's low battery count to determine how many more days we can depend on
        /// this fob adjusting its time automatically.
        /// It takes the following command in Little-Endian hex payload: 0x62 0x00 0x00 0x03
        /// There is no receipt condition or response.
        /// The firmware will respond with 0x0D 0x62 0x(payload) Carriage Return.
        /// Note, the firmware will respond to any command with 0D, so when testing watch the array index handling CR.freq
/// Payload range 00 00 00 FF
        /// </summary>
        public static readonly CradleCommand GetLowBatteryCount =
            RegisterCommand("GetLowBatteryCount", TimeSpan.FromMilliseconds(300.0), TimeSpan.FromMilliseconds(750.0), 3,
                new byte[] { 0x62 });

        /// <summary>
        /// Gets the current status of all the fob constraints
        /// Little-Endian Hex Payload: 0x43
        /// 0x66 0x32 0x43 0x03 - Little Endian Command
        /// 00 00 - Stub for Entity:  0
        /// 00 - Padding
        /// 00(status):
        ///     Fob Received Lock-in
        ///     Fob Received Lock-out
        ///     Fob Received Tagged-in
        ///     Fob Received Master-ID
        ///     Fob Received End-Use
        ///     Fob Received Sick
        ///     Fob Received Invalid
        ///     Fob Received  Daylight Savings Time Start
        /// 00 - Minute
        /// 00 - Hour
        /// 00 - Day
        /// 00 - Month
        /// 00 1(Lock-in byte counter):
        ///     Count Bit Field Bits 0-7
        /// 00 2(Lock-out byte counter):
        ///     Count Bit Field Bit 0-7
        /// 00 - Padding Data 2
        /// 00 - Tagged-in value bit field of bits 0-7
        /// 00 - Master-ID value bit field of bits 0-7
        /// 00 - End Use value bit field bits 0-7
        /// 00 - LS 16 bit value of Sick value bit field
        /// 00 - LS 16 bit value of Sick value bit field
        /// 00 - Invalid value bit field bits 0-7.
        /// The firmware expects the payload in little-endian format.
        /// </summary>
        public static readonly CradleCommand GetFobConstraints =
            RegisterCommand("GetFobConstraints", TimeSpan.FromMilliseconds(1100.0), TimeSpan.FromMilliseconds(5000.0), 19,
                new byte[] { 0x43 });

        /// <summary>
        /// Gets thenumber of records in the autotraq
        /// </summary>
        public static readonly CradleCommand GetATCount =
            RegisterCommand("GetATCount", TimeSpan.FromMilliseconds(1100.0), TimeSpan.FromMilliseconds(5000.0), 35,
                new byte[] { 0x66, 0x32, 0x52, 0x03, 0x04, 0x00 });

        /// <summary>
        /// Clears the audit trail for the fob
        /// </summary>
        public static readonly CradleCommand ClearAT = RegisterCommand("ClearAT", TimeSpan.FromMilliseconds(2500.0), TimeSpan.FromMilliseconds(10000.0), 2,
                new byte[] { 0x63 });

        /// <summary>
        /// Reads 4 pages of the audit trail at a time
        /// </summary>
        public static readonly CradleCommand ReadAT =
            RegisterCommand("ReadAT", TimeSpan.FromMilliseconds(1500.0), TimeSpan.FromMilliseconds(5000.0), 35,
                new byte[] { 0x66, 0x32, 0x52 });

        /// <summary>
        /// Sets the fob constraints
        /// </summary>
        public static readonly CradleCommand SetFobConstraints =
            RegisterCommand("SetFobConstraints", TimeSpan.FromMilliseconds(1100.0), TimeSpan.FromMilliseconds(3000.0), 19, 
                new byte[] { 0x46 });

        #region constructors
        private CradleCommand(int commandIndex, string name)
        {
            this.CommandIndex = commandIndex;
            this.CommandName = name;
        }
        #endregion
        #region IComparable implementation
        /// <summary>
        /// Compares one cradle command with the other based on their command name
        /// </summary>
        /// <param name="other"></param>
        /// <returns></returns>
        public int CompareTo(CradleCommand other)
        {
            if (other == null) return 1;
            return this.CommandName.CompareTo(other.CommandName);
        }
        /// <summary>
        /// Overrides equals to be the same as comparing the command names
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public override bool Equals(object obj)
        {
            var o = obj as CradleCommand;
            if (o == null) return false;
            return this.CommandName.Equals(o.CommandName);
        }
        /// <summary>
        /// Overrides GetHashCode to be the hashcode of the command name
        /// </summary>
        /// <returns></returns>
        public override int GetHashCode()
        {
            return this.CommandName.GetHashCode();
        }
        /// <summary>
        /// Overrides ToString to return only the command name
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            return this.CommandName;
        }
        #endregion

        /// <summary>
        /// The index of the command which is used to compare to other commands (private setter)
        /// </summary>
        public int CommandIndex { get; private set; }
        /// <summary>
        /// The human readable name for this command (private setter)
        /// </summary>        
        public string CommandName { get; private set; }
        /// <summary>
        /// if this command can be retried or not (private setter)
        /// </summary>        
        public bool CanRetry { get; private set; }
        /// <summary>
        /// the delay between this command and the next command
        /// </summary>
        public TimeSpan RetryInterval { get; private set; }
        /// <summary>
        /// the binary bytes to send with the cradle command (i.e. the three letter code and command bytes, NOT including the 0x52 terminating byte)
        /// </summary>
        public byte[] CommandBytes { get; private set; }
        /// <summary>
        /// time to wait before timing out
        /// </summary>
        public TimeSpan TimeoutDelay { get; private set; }
        /// <summary>
        /// the expected response length on a succesful command
        /// </summary>
        public int ExpectedResponseLength { get; private set; }

        /// <summary>
        /// Registers a cradle command
        /// </summary>
        /// <param name="name"></param>
        /// <param name="retryInterval"></param>
        /// <param name="timeoutDelay"></param>
        /// <param name="responseLength"></param>
        /// <param name="commandBytes"></param>
        /// <returns></returns>
        public static CradleCommand RegisterCommand(
                    string name,
                    TimeSpan retryInterval,                    
                    TimeSpan timeoutDelay,
                    int responseLength,
                    byte[] commandBytes)
        {
            CradleCommand cc = null;
            if (_commands.ContainsKey(name)) 
            {
                // Names must be unique; a second registration of a name throws rather than
                // replacing it.
                throw new ArgumentException("A different command with the same name is already registered");
            }

            if (cc == null)
            {
                // The index is the count before adding, so indexes run 0, 1, 2 in registration
                // order.
                cc = new CradleCommand(_commands.Count, name);
            }

            cc.RetryInterval = retryInterval;
            cc.TimeoutDelay = timeoutDelay;
            cc.ExpectedResponseLength = responseLength;
            // A zero retry interval, as with EndSession, means the command is never retried.
            cc.CanRetry = retryInterval != TimeSpan.Zero;
            // The bytes are cloned so the caller's array cannot change the registered command
            // later.
            cc.CommandBytes = (byte[])commandBytes.Clone();
            _commands[name] = cc;
            return cc;
        }

        
        /// <summary>
        /// Gets a command given an command index
        /// </summary>
        /// <param name="commandindex"></param>
        /// <returns></returns>
        public static CradleCommand Get(int commandindex)
        {
            // Linear search; returns null when no command has the index.
            foreach(var kvp in _commands)
                if (kvp.Value.CommandIndex == commandindex) return kvp.Value;
            return null;
        }
        /// <summary>
        /// Gets a command given it's name
        /// </summary>
        /// <param name="commandName"></param>
        /// <returns></returns>
        public static CradleCommand Get(string commandName)
        {
            foreach(var kvp in _commands)
                if (String.Compare(kvp.Value.CommandName, commandName, true) == 0) return kvp.Value;
            return null;
        }

        /// <summary>
        /// Used for commands in a superset where you need an int instead of a CradleCommand
        /// </summary>
        /// <param name="cc"></param>
        /// <returns></returns>
        public static implicit operator int(CradleCommand cc)
        {
            // A null command throws here.
            return cc.CommandIndex;
        }
    }

    /// <summary>
    /// The serialized sequence number for an audit trail
    /// </summary>
    public class ATSequencePointer : ICradleCommandParameter
    {
        /// <summary>
        /// default constructor, starts the pointer at zero
        /// </summary>
        public ATSequencePointer()
        {
            High = 0;
            Low = 0;
            BlockNumber = 0;
            Value = 0;
        }
        /// <summary>
        /// High byte of three bytes in the sequence pointer (private setter)
        /// </summary>
        public byte High { get; private set; }
        /// <summary>
        /// low byte of three bytes in the sequence pointer
        /// </summary>
        public byte Low { get; private set; }
        /// <summary>
        /// The block number between [0,4]
        /// </summary>
        public byte BlockNumber { get; private set; }
        /// <summary>
        /// Increments the a cursor by one position
        /// </summary>
        /// <returns>true if the outer loop has been incremented.</returns>
        public bool Increment()
        {
            // Each position holds blocks 0 to 4, five in all, before the outer counter advances.
            if (BlockNumber < 4)
            {                
                BlockNumber++;                
                return false;
            }
            BlockNumber = 0;
            if (Low < 254) 
            {
                // Low steps by 2, so it holds even values only; after 254 it wraps to 0 and High
                // is incremented.
                Low += 2;
            }
            else
            {
                Low = 0;
                High++;
            }

            // Value counts outer steps: each High is 128 steps of Low/2; e.g. High 1, Low 10 gives
            // 133.
            this.Value = (this.High * 128) + (this.Low / 2);

            return true;
        }
        /// <summary>
        /// the single value representation of the sequence count (private setter)
        /// </summary>
        public int Value { get; private set; }

        /// <summary>
        /// Returns a nicely formatted string describing the cradle command
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            return string.Format("{0} ({1}:{2}:{3})", this.Value, this.High, this.Low, this.BlockNumber);
        }
        /// <summary>
        /// Serializes the cradle command pointer for transmission
        /// </summary>
        /// <returns></returns>
        public byte[] Serialize()
        {
            // The block number travels in the top three bits of the third byte; e.g. block 3 is
            // sent as 96.
            return new byte[] { High, Low, (byte)(BlockNumber * 32) };
        }

        /// <summary>
        /// Deserializes a sequence pointer from a buffer of at least length 3
        /// </summary>
        /// <param name="buffer">the byte buffer</param>
        /// <param name="offset">where in the buffer to start reading the pointer</param>
        /// <returns></returns>
        public object Deserialize(byte[] buffer, int offset)
        {
            // At least three bytes from offset are needed.
            if (offset + 3 > buffer.Length)
            {                
                throw new InvalidOperationException("Cannot deserialize an instance of ATSequencePointer from the given buffer");
            }
            ATSequencePointer ret = new ATSequencePointer();
            ret.High = buffer[offset + 0];
            ret.Low = buffer[offset + 1];
            // Value is recomputed from High and Low, as in Increment.
            ret.BlockNumber = (byte)(buffer[offset + 2] / 32);
            ret.Value = (ret.High * 128) + (ret.Low / 2);
            return ret;
        }
    }
}
