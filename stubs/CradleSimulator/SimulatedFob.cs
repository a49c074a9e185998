// Stand-in: the fob docked in the simulated cradle (see Program.cs). It holds the fob's data and
// computes every answer from it: the fob's first message, and for an AutoTraq fob the memory pages,
// the audit record sets, the constraints, the low battery count and the clearing of its records.
using System;
using System.Collections.Generic;

namespace CradleSimulator
{
    internal enum FobKind
    {
        StandardRoute,
        StandardZone,
        Economy,
        AutoTraqRoute,
        AutoTraqZone
    }

    // one access this fob made: the lock, the local time and the access type
    internal class AuditRecord
    {
        // the access types in the order of their code in the top 3 bits of the timestamp
        internal static readonly string[] AccessTypes =
        {
            "Accepted", "Test", "Denied", "BatteryOutAccept",
            "NextOpenAccepted", "BatteryLowAccept", "ClearValidationPeriod", "BatteryOutDenied"
        };

        internal AuditRecord(byte[] lockId, DateTime time, string accessType)
        {
            this.LockId = lockId;
            this.Time = time;
            this.AccessCode = Array.IndexOf(AccessTypes, accessType);
            if (this.AccessCode < 0)
            {
                throw new ArgumentException("Unknown access type " + accessType);
            }
        }

        internal byte[] LockId { get; private set; }

        internal DateTime Time { get; private set; }

        internal int AccessCode { get; private set; }
    }

    internal class SimulatedFob
    {
        private const int RECORD_SET_LENGTH = 160;
        private const int BLOCK_LENGTH = 32;

        // which key byte each constraints byte is XOR-ed with
        private static readonly int[] _constraintsKeyOrder = { 1, 3, 0, 2, 0, 1, 3, 2, 0, 1, 2, 3, 1, 0, 3, 2, 1 };

        // a standard fob's data encryption key, answered to the confirm request
        private static readonly byte[] _dataKey = { 0x01, 0x02, 0x03, 0x04 };

        private readonly FobKind _kind;
        private readonly byte[] _key;
        private readonly List<AuditRecord> _records;
        private readonly byte[] _constraints;
        private TimeSpan _clockOffset = TimeSpan.Zero;
        private byte _firmware = 20;
        private byte _lowBatteryCount = 3;

        internal SimulatedFob(FobKind kind, byte[] key, List<AuditRecord> records)
        {
            _kind = kind;
            _key = key;
            _records = records;

            // 50 accesses, expiring in 30 days, valid 00-23 h on every day
            DateTime expiry = DateTime.Today.AddDays(30);
            _constraints = new byte[]
            {
                0x00, 0x32, Bcd(expiry.Year % 100), Bcd(expiry.Month), Bcd(expiry.Day), 0x00, 0x00, 0x23, 0x7F,
                0, 0, 0, 0, 0, 0, 0x00, 0x32
            };
        }

        private bool IsAutoTraq
        {
            get
            {
                return _kind == FobKind.AutoTraqRoute || _kind == FobKind.AutoTraqZone;
            }
        }

        // the message the fob sends when it is docked
        internal byte[] FirstMessage()
        {
            switch (_kind)
            {
                case FobKind.Economy:
                    return new byte[]
                    {
                        _key[0], _key[1], _key[2], _key[3],
                        (byte)(_key[2] ^ 0x45), (byte)(_key[0] ^ 0x23), (byte)(_key[3] ^ 0x12), (byte)(_key[1] ^ 0x32)
                    };
                case FobKind.StandardRoute:
                    return WithChecksum(0x01, _key[0], _key[1], _key[2], _key[3], 0x04);
                case FobKind.StandardZone:
                    return WithChecksum(0x01, _key[0], (byte)(_key[1] & 0x7F), _key[2], _key[3], 0x03);
                case FobKind.AutoTraqRoute:
                    return WithChecksum(0x01, _key[0], _key[1], _key[2], _key[3], 0x02);
                default:
                    // a zone fob gives only the low nibble of its master id here
                    return WithChecksum(0x01, (byte)(_key[0] & 0x0F), (byte)(_key[1] | 0x80), _key[2], _key[3], 0x03);
            }
        }

        // the answer to a command, or null when this fob does not answer it
        internal byte[] Answer(byte[] command)
        {
            if (_kind == FobKind.StandardZone && command[0] == 0x52)
            {
                return WithChecksum(0x52, _key[0], _key[1], _key[2], _key[3], _dataKey[0], _dataKey[1], _dataKey[2], _dataKey[3]);
            }
            if (!IsAutoTraq)
            {
                return null;
            }

            switch (command[0])
            {
                case 0x66:
                    return WithChecksum(Concat(new byte[] { 0x72, 0x00 }, ReadMemory(command[3], command[4], command[5] / BLOCK_LENGTH)));
                case 0x43:
                    return WithChecksum(Concat(new byte[] { 0x43 }, HashConstraints(CurrentConstraints())));
                case 0x46:
                    return SetConstraints(command);
                case 0x62:
                    return WithChecksum(0x62, _lowBatteryCount);
                case 0x63:
                    _records.Clear();
                    return WithChecksum(0x44);
                default:
                    return null;
            }
        }

        // one 32-byte block: page 3 holds the fob's settings, pages 0-2 its record sets
        private byte[] ReadMemory(byte high, byte low, int block)
        {
            byte[] data = new byte[BLOCK_LENGTH];
            for (int i = 0; i < data.Length; i++)
            {
                data[i] = 0xFF;
            }

            if (high == 0x03)
            {
                if (low == 0x00)
                {
                    data[0] = _key[0];
                }
                else if (low == 0x02)
                {
                    data[9] = Bcd(RefreshYear() % 100);
                }
                else if (low == 0x04)
                {
                    data[0] = (byte)(_records.Count % 128 * 2);
                    data[1] = (byte)(_records.Count / 128);
                    data[2] = _firmware;
                }
                return data;
            }

            int set = high * 128 + low / 2;
            if (set < _records.Count)
            {
                Array.Copy(RecordSet(_records[set]), block * BLOCK_LENGTH, data, 0, BLOCK_LENGTH);
            }
            return data;
        }

        // The record set of one access: the lock id (twice), this fob's timestamp and the lock's
        // version; the lock learned no fobs and keeps no list. Unused bytes are 0, so no block
        // of a written set starts with FF.
        private byte[] RecordSet(AuditRecord record)
        {
            byte[] set = new byte[RECORD_SET_LENGTH];
            Array.Copy(record.LockId, 0, set, 0, 4);
            Array.Copy(Timestamp(record), 0, set, 4, 4);
            Array.Copy(record.LockId, 0, set, 8, 4);
            set[49] = 4;
            return set;
        }

        // access type (3 bits), zone flag, the fob's type code (route) or master id (zone), and the
        // minutes since 1 January of the refresh year, leap days left out (20 bits)
        private byte[] Timestamp(AuditRecord record)
        {
            int minutes = (int)(record.Time - new DateTime(RefreshYear(), 1, 1)).TotalMinutes;
            // the fob's clock knows no 29 February
            for (int year = RefreshYear(); year <= record.Time.Year; year++)
            {
                if (DateTime.IsLeapYear(year) && record.Time >= new DateTime(year, 3, 1))
                {
                    minutes -= 1440;
                }
            }
            bool zone = _kind == FobKind.AutoTraqZone;
            int code = zone ? _key[0] : 0x02;
            return new byte[]
            {
                (byte)((record.AccessCode << 5) | (zone ? 0x10 : 0x00) | (code >> 4)),
                (byte)(((code & 0x0F) << 4) | ((minutes >> 16) & 0x0F)),
                (byte)(minutes >> 8),
                (byte)minutes
            };
        }

        // the year the fob's clock was last set in; its timestamps count from 1 January of it
        private int RefreshYear()
        {
            int year = DateTime.Today.Year;
            foreach (AuditRecord record in _records)
            {
                year = Math.Min(year, record.Time.Year);
            }
            return year;
        }

        // the stored constraints with the fob's clock now
        private byte[] CurrentConstraints()
        {
            DateTime clock = DateTime.Now + _clockOffset;
            byte[] plain = (byte[])_constraints.Clone();
            plain[9] = Bcd(clock.Year % 100);
            plain[10] = Bcd(clock.Month);
            plain[11] = Bcd(clock.Day);
            plain[12] = Bcd(clock.Hour);
            plain[13] = Bcd(clock.Minute);
            plain[14] = (byte)((int)clock.DayOfWeek + 1);
            return plain;
        }

        // stores new constraints and sets the fob's clock, and echoes what was sent
        private byte[] SetConstraints(byte[] command)
        {
            byte[] sent = new byte[17];
            Array.Copy(command, 1, sent, 0, sent.Length);
            byte[] plain = HashConstraints(sent);
            Array.Copy(plain, _constraints, _constraints.Length);

            DateTime clock = new DateTime(2000 + Dec(plain[9]), Dec(plain[10]), Dec(plain[11]), Dec(plain[12]), Dec(plain[13]), 0);
            _clockOffset = clock - DateTime.Now;
            return WithChecksum(Concat(new byte[] { 0x63 }, sent));
        }

        // XOR with the key the host reads the constraints with (a zone fob's first byte as 0)
        private byte[] HashConstraints(byte[] data)
        {
            byte[] key = (byte[])_key.Clone();
            if (_kind == FobKind.AutoTraqZone)
            {
                key[0] = 0;
                key[1] &= 0x7F;
            }

            byte[] result = new byte[data.Length];
            for (int i = 0; i < data.Length; i++)
            {
                result[i] = (byte)(data[i] ^ key[_constraintsKeyOrder[i]]);
            }
            return result;
        }

        internal static byte[] WithChecksum(params byte[] body)
        {
            byte[] frame = new byte[body.Length + 1];
            Array.Copy(body, frame, body.Length);
            byte sum = 0;
            foreach (byte b in body)
            {
                sum += b;
            }
            frame[body.Length] = (byte)(0x100 - sum);
            return frame;
        }

        private static byte[] Concat(byte[] first, byte[] second)
        {
            byte[] result = new byte[first.Length + second.Length];
            Array.Copy(first, result, first.Length);
            Array.Copy(second, 0, result, first.Length, second.Length);
            return result;
        }

        private static byte Bcd(int value)
        {
            return (byte)((value / 10 << 4) | (value % 10));
        }

        private static int Dec(byte bcd)
        {
            return (bcd >> 4) * 10 + (bcd & 0x0F);
        }
    }
}
