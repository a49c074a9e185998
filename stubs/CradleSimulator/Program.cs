// Stand-in: a simulated serial cradle for the key fob station, replacing the cradle hardware.
// It holds one fob, given on the command line, and speaks the cradle's wire as
// PeldaZo.Cradle.CradleDevice decides it, on its standard input and output; start.sh joins these
// to a socat PTY linked as /dev/ttyUSB<n>.
//   reset 1B -> identity 15 T s0 s1 s2 s3 (hardware id scrambled for message type T);
//   acknowledgement 'e' r0 r1 r2 r3 r1 (type bits checked) -> the fob's first message, once;
//   then each fob command is answered once, computed from the fob (SimulatedFob).
// Faults: silent (answers nothing), bad-checksum (the fob's first message), bad-reply (every
// answer to a fob command).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;

namespace CradleSimulator
{
    internal static class Program
    {
        private const string USAGE = "usage: CradleSimulator --fob standard-route|standard-zone|economy|autotraq-route|autotraq-zone " +
            "--key <8 hex digits> [--record <lock 8 hex digits>/<yyyyMMddHHmm>/<access type>]... " +
            "[--cradle-id <8 hex digits>] [--fault silent|bad-checksum|bad-reply]";

        private static int Main(string[] args)
        {
            FobKind kind = FobKind.StandardRoute;
            byte[] key = null;
            uint cradleId = 0x12345678;
            string fault = null;
            List<AuditRecord> records = new List<AuditRecord>();

            try
            {
                for (int i = 0; i + 1 < args.Length; i += 2)
                {
                    string value = args[i + 1];
                    switch (args[i])
                    {
                        case "--fob":
                            kind = (FobKind)Enum.Parse(typeof(FobKind), value.Replace("-", string.Empty), true);
                            break;
                        case "--key":
                            key = Hex(value);
                            break;
                        case "--record":
                            string[] parts = value.Split('/');
                            records.Add(new AuditRecord(Hex(parts[0]), DateTime.ParseExact(parts[1], "yyyyMMddHHmm", CultureInfo.InvariantCulture), parts[2]));
                            break;
                        case "--cradle-id":
                            cradleId = uint.Parse(value, NumberStyles.HexNumber);
                            break;
                        case "--fault":
                            fault = value;
                            break;
                        default:
                            throw new ArgumentException("Unknown option " + args[i]);
                    }
                }
                if (key == null)
                {
                    throw new ArgumentException("No --key given");
                }
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.Message);
                Console.Error.WriteLine(USAGE);
                return 2;
            }

            new SimulatedCradle(cradleId, new SimulatedFob(kind, key, records), fault)
                .Run(Console.OpenStandardInput(), Console.OpenStandardOutput());
            return 0;
        }

        private static byte[] Hex(string digits)
        {
            if (digits.Length != 8)
            {
                throw new ArgumentException("Expected 8 hex digits: " + digits);
            }
            byte[] bytes = new byte[4];
            for (int i = 0; i < 4; i++)
            {
                bytes[i] = byte.Parse(digits.Substring(2 * i, 2), NumberStyles.HexNumber);
            }
            return bytes;
        }
    }

    internal class SimulatedCradle
    {
        // the rotation counts CradleDevice's reader undoes, per message type
        private static readonly int[] _shifts = { 3, 37, 17, 55, 35, 53, 21, 5, 19, 33, 51, 1, 49, 7, 23, 39 };

        private readonly uint _cradleId;
        private readonly SimulatedFob _fob;
        private readonly string _fault;
        private readonly RandomNumberGenerator _random = RandomNumberGenerator.Create();
        private int _messageType = -1;
        private bool _acknowledged;
        private Stream _output;

        internal SimulatedCradle(uint cradleId, SimulatedFob fob, string fault)
        {
            _cradleId = cradleId;
            _fob = fob;
            _fault = fault;
        }

        internal void Run(Stream input, Stream output)
        {
            _output = output;
            Console.Error.WriteLine("simulator: ready");
            List<byte> received = new List<byte>();
            byte[] buffer = new byte[256];
            int read;
            while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
            {
                for (int i = 0; i < read; i++)
                {
                    received.Add(buffer[i]);
                }

                int length;
                while (received.Count > 0 && (length = CommandLength(received[0])) <= received.Count)
                {
                    byte[] command = received.GetRange(0, length).ToArray();
                    received.RemoveRange(0, length);
                    if (_fault != "silent")
                    {
                        Handle(command);
                    }
                }
            }
        }

        // commands are told apart by their first byte
        private static int CommandLength(byte first)
        {
            switch (first)
            {
                case 0x65:
                case 0x66:
                    return 6;
                case 0x46:
                    return 18;
                default:
                    return 1;
            }
        }

        private void Handle(byte[] command)
        {
            Console.Error.WriteLine("simulator: RX {0}", BitConverter.ToString(command));
            if (command[0] == 0x1B)
            {
                _acknowledged = false;
                _messageType = RandomByte() & 0x0F;
                Send(IdentityMessage());
            }
            else if (command[0] == 0x65)
            {
                if (!_acknowledged && IsAcknowledgement(command))
                {
                    _acknowledged = true;
                    byte[] first = _fob.FirstMessage();
                    if (_fault == "bad-checksum")
                    {
                        first[first.Length - 1]++;
                    }
                    Send(first);
                }
            }
            else if (_acknowledged)
            {
                byte[] answer = _fob.Answer(command);
                if (answer != null)
                {
                    if (_fault == "bad-reply")
                    {
                        answer[answer.Length - 1]++;
                    }
                    Send(answer);
                }
            }
        }

        // 15, the message type, and the hardware id (little-endian) rotated the other way round
        private byte[] IdentityMessage()
        {
            byte[] message = { 0x15, (byte)(_messageType << 4), (byte)_cradleId, (byte)(_cradleId >> 8), (byte)(_cradleId >> 16), (byte)(_cradleId >> 24) };
            for (int i = 32 - _shifts[_messageType] % 32; i > 0; i--)
            {
                Rotate(message);
            }
            return message;
        }

        // one step of the 32-bit rotation through bytes 5, 4, 3, 2 (odd bytes shift right, even left)
        private static void Rotate(byte[] m)
        {
            int carry = m[5] & 1;
            m[5] >>= 1;
            int next = m[4] >> 7;
            m[4] = (byte)((m[4] << 1) | carry);
            carry = next;
            next = m[3] & 1;
            m[3] = (byte)((m[3] >> 1) | (carry << 7));
            carry = next;
            next = m[2] >> 7;
            m[2] = (byte)((m[2] << 1) | carry);
            m[5] |= (byte)(next << 7);
        }

        // 'e' and four random bytes that carry the message type's bits, the second repeated
        private bool IsAcknowledgement(byte[] m)
        {
            int type = (m[1] & 0x01) | ((m[3] & 0x04) >> 1) | ((m[2] & 0x20) >> 3) | ((m[4] & 0x40) >> 3);
            return m[5] == m[2] && type == _messageType;
        }

        private int RandomByte()
        {
            byte[] b = new byte[1];
            _random.GetBytes(b);
            return b[0];
        }

        private void Send(byte[] message)
        {
            Console.Error.WriteLine("simulator: TX {0}", BitConverter.ToString(message));
            _output.Write(message, 0, message.Length);
            _output.Flush();
        }
    }
}
