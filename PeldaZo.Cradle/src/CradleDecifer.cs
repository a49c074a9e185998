/*
 * Converts between fob constraint settings and the 17-byte cradle data field, and unpacks incoming
 * cradle messages. ProcessMessage rotates bits in a received buffer to get a four-byte id, then
 * builds a six-byte reply that carries the message type inside random bytes.
 * SerializeConstraintsInfo packs constraints into BCD fields, and HashRefreshMsg XOR-masks those
 * bytes with the fob's encoded bytes. DererializeConstraintsInfo reads the unmasked layout back
 * into a KeyAttributes. XOR masking is its own inverse, so the same mask call runs both before
 * sending and before parsing a reply.
 */
using System;
using System.Security.Cryptography;
using PeldaZo.DBO.Fobs;

namespace PeldaZo.Cradle
{
	internal class CradleDecifer
	{
		/// <summary>
		/// Indexed by the high nibble of buffer[1], which ranges 0 to 15, so every message type has
		/// an entry giving the number of one-bit rotation steps.
		/// </summary>
		private static readonly byte[] _shift_table = new byte[]{3, 37, 17, 55, 35, 53, 21, 5, 19, 33, 51, 1, 49, 7, 23, 39};
		private static RandomNumberGenerator rng = RandomNumberGenerator.Create();

		/// <summary>
		/// Precondition: buffer holds at least six bytes. Bytes 2 to 5 are modified in place, so
		/// the caller's array no longer holds the received values afterwards.
		/// </summary>
		internal static void ProcessMessage(byte[] buffer, out byte[] emsg, out byte[] cid)
		{
			emsg = new byte[6];
			cid = new byte[4];

			byte[] nonZeroBytes = new byte[4];
			// For example, buffer[1] = 0x3A gives type 3, and the table gives 55 steps.
			int messageType = (buffer[1] & 0xF0) >> 4;
			int shift = _shift_table[messageType];
			bool bit = false, next_bit = false;
			// Each pass moves one bit around a 32-bit ring. The low bit of byte 5 enters the low
			// end of byte 4, the top bit of byte 4 enters the top of byte 3, the low bit of byte 3
			// enters the low end of byte 2, and the top bit of byte 2 enters the top of byte 5.
			for (; shift > 0; shift--)
			{
				next_bit = (buffer[5] % 2 == 0) ? false : true;
				buffer[5] >>= 1;
				bit = next_bit;

				next_bit = ((buffer[4] & 0x80) == 0) ? false : true;
				buffer[4] = (byte)(buffer[4] & 0x7f);
				buffer[4] <<= 1;
				if (bit)
					buffer[4] |= 0x01;
				bit = next_bit;

				next_bit = (buffer[3] % 2 == 0) ? false : true;
				buffer[3] >>= 1;
				if (bit)
					buffer[3] |= 0x80;
				bit = next_bit;

				next_bit = ((buffer[2] & 0x80) == 0) ? false : true;
				buffer[2] = (byte)(buffer[2] & 0x7f);
				buffer[2] <<= 1;
				if (bit)
					buffer[2] |= 0x01;
				bit = next_bit;

				if (bit)
					buffer[5] |= 0x80;
			}

			RandomNumberGenerator rng = RandomNumberGenerator.Create();
			// All four random bytes are nonzero before the type bits below are forced into them.
			rng.GetNonZeroBytes(nonZeroBytes);

			// The four type bits are scattered: bit 0 into bit 0 of byte 0, bit 1 into bit 2 of
			// byte 2, bit 2 into bit 5 of byte 1, and bit 3 into bit 6 of byte 3. Type 5 sets the
			// bits in bytes 0 and 1 and clears them in bytes 2 and 3.
			if ((messageType & 0x01) != 0)
				nonZeroBytes[0] |= 0x01;
			else
				nonZeroBytes[0] &= 0xfe;

			if ((messageType & 0x02) != 0)
				nonZeroBytes[2] |= 0x04;
			else
				nonZeroBytes[2] &= 0xfb;

			if ((messageType & 0x04) != 0)
				nonZeroBytes[1] |= 0x20;
			else
				nonZeroBytes[1] &= 0xdf;

			if ((messageType & 0x08) != 0)
				nonZeroBytes[3] |= 0x40;
			else
				nonZeroBytes[3] &= 0xbf;

			// The id is read only after the rotation loop, so it holds the rotated bytes.
			cid[0] = buffer[2];
			cid[1] = buffer[3];
			cid[2] = buffer[4];
			cid[3] = buffer[5];

			emsg[0] = 0x65; // 'e'
			emsg[1] = nonZeroBytes[0];
			emsg[2] = nonZeroBytes[1];
			emsg[3] = nonZeroBytes[2];
			emsg[4] = nonZeroBytes[3];
			// The last reply byte repeats the second random byte.
			emsg[5] = emsg[2];
		}

		/// <summary>
		/// Returns a new 17-byte array in the layout that DererializeConstraintsInfo reads. Fields
		/// are BCD, except the two access counts, which are big-endian 16-bit values, and the two
		/// day-of-week bytes.
		/// </summary>
		internal static byte[] SerializeConstraintsInfo(IFobConstraints constraints, DateTimeOffset currentTime, TimeSpan fobTimeZoneOffset)
		{
			int accessesAllowed = constraints.AccessesAllowed;
			int secretAccessesAllowed = constraints.AccessesAllowed;
			// Both the stamped current time and the expiration date are computed in the fob's time
			// zone.
			DateTimeOffset currTime = currentTime.ToOffset(fobTimeZoneOffset);
			DateTimeOffset expTime = currTime.AddDays(constraints.DaysUntilExpiration);

			byte[] buffer = new byte[0x11];
			int unprocessed;

			unprocessed = currTime.Year;
			// Keeps only the last two digits so the value fits one BCD byte; 2024 becomes 24 and
			// is written as 0x24.
			while (unprocessed > 99)
				unprocessed -= 100;
			byte currYear = (byte)unprocessed;
			byte currMonth = (byte)currTime.Month;
			byte currDay = (byte)currTime.Day;
			byte currHour = (byte)currTime.Hour;
			byte currMinute = (byte)currTime.Minute;			
			// DayOfWeek runs from Sunday = 0 to Saturday = 6, so the fob receives 1 to 7.
			byte currDOW = (byte)((currTime.DayOfWeek + 1));

			unprocessed = expTime.Year;
			while (unprocessed > 99)
				unprocessed -= 100;
			byte expYear = (byte)unprocessed;
			byte expMonth = (byte)expTime.Month;
			byte expDay = (byte)expTime.Day;

			// One bit per day, Sunday in bit 0 through Saturday in bit 6, matching
			// KeyAttributes.IsValid; bit 7 marks a disabled fob.
			byte validDOW = 0;
			if (constraints.IsValid(DayOfWeek.Sunday)) validDOW |= 0x01;
			if (constraints.IsValid(DayOfWeek.Monday)) validDOW |= 0x02;
			if (constraints.IsValid(DayOfWeek.Tuesday)) validDOW |= 0x04;
			if (constraints.IsValid(DayOfWeek.Wednesday)) validDOW |= 0x08;
			if (constraints.IsValid(DayOfWeek.Thursday)) validDOW |= 0x10;
			if (constraints.IsValid(DayOfWeek.Friday)) validDOW |= 0x20;
			if (constraints.IsValid(DayOfWeek.Saturday)) validDOW |= 0x40;

			// A disabled fob gets zero in both access count fields.
			if (!constraints.IsEnabled)
			{
				validDOW |= 0x80;
				accessesAllowed = 0;
				secretAccessesAllowed = 0;
			}
			else if (constraints.ConstraintsMode != null
				&& constraints.ConstraintsMode.Equals(constraints.ConstraintsMode.GetFactory().VendorsPerDay))
			{
				// 399 is written as the count for VendorsPerDay mode. The reader recognises this
				// value and takes the count from bytes 15 and 16 instead.
				accessesAllowed = 399;
			}

			// High byte first, so 399 is written as 0x01, 0x8F.
			buffer[0x00] = (byte)((accessesAllowed >> 8) & 0xFF);
			buffer[0x01] = (byte)(accessesAllowed & 0xFF);
			buffer[0x02] = (byte)Convert_Dec2BCD(expYear);
			buffer[0x03] = (byte)Convert_Dec2BCD(expMonth);
			buffer[0x04] = (byte)Convert_Dec2BCD(expDay);
			buffer[0x05] = 0;		// Permissions			
			buffer[0x06] = (byte)Convert_Dec2BCD(constraints.StartTime);
			buffer[0x07] = (byte)Convert_Dec2BCD(constraints.StopTime);
			buffer[0x08] = validDOW;
			buffer[0x09] = (byte)Convert_Dec2BCD(currYear);
			buffer[0x0A] = (byte)Convert_Dec2BCD(currMonth);
			buffer[0x0B] = (byte)Convert_Dec2BCD(currDay);
			buffer[0x0C] = (byte)Convert_Dec2BCD(currHour);
			buffer[0x0D] = (byte)Convert_Dec2BCD(currMinute);
			buffer[0x0E] = currDOW;
			buffer[0x0F] = (byte)((secretAccessesAllowed >> 8) & 0xFF);
			buffer[0x10] = (byte)(secretAccessesAllowed & 0xFF);

			return buffer;
		}

		/// <summary>
		/// XORs 17 bytes starting at offset with a fixed sequence drawn from the first four encoded
		/// fob bytes. Running it twice restores the data. The target needs at least offset + 17
		/// bytes, and encodedFobBytes at least four.
		/// </summary>
		internal static void HashRefreshMsg(byte[] encodedFobBytes, byte[] serializedConstraintsData, int offset)
		{
			// All in the algorithm order
			serializedConstraintsData[offset++] ^= encodedFobBytes[1];
			serializedConstraintsData[offset++] ^= encodedFobBytes[3];
			serializedConstraintsData[offset++] ^= encodedFobBytes[0];
			serializedConstraintsData[offset++] ^= encodedFobBytes[2];
			serializedConstraintsData[offset++] ^= encodedFobBytes[0];
			serializedConstraintsData[offset++] ^= encodedFobBytes[1];
			serializedConstraintsData[offset++] ^= encodedFobBytes[3];
			serializedConstraintsData[offset++] ^= encodedFobBytes[2];
			serializedConstraintsData[offset++] ^= encodedFobBytes[0];
			serializedConstraintsData[offset++] ^= encodedFobBytes[1];
			serializedConstraintsData[offset++] ^= encodedFobBytes[2];
			serializedConstraintsData[offset++] ^= encodedFobBytes[3];
			serializedConstraintsData[offset++] ^= encodedFobBytes[1];
			serializedConstraintsData[offset++] ^= encodedFobBytes[0];
			serializedConstraintsData[offset++] ^= encodedFobBytes[3];
			serializedConstraintsData[offset++] ^= encodedFobBytes[2];
			serializedConstraintsData[offset++] ^= encodedFobBytes[1];
		}

		/// <summary>
		/// Reads the 17-byte layout from offset after the mask has been removed. Years are taken as
		/// 2000 plus the BCD value, and an invalid date such as month 0 makes the DateTimeOffset
		/// constructor throw ArgumentOutOfRangeException.
		/// </summary>
		internal static IFobConstraints DererializeConstraintsInfo(byte[] buffer, int offset, TimeSpan fobTimezoneOffset, FobConstraintsModeFactory constraintsModeFactory)
		{
			byte byte0 = buffer[offset];
			byte byte1 = buffer[offset + 0x1];
			int accesses = (byte0 << 8) + byte1;

			byte b15 = buffer[offset + 0xF];
			byte b16 = buffer[offset + 0x10];
			int secretAccesses = (b15 << 8) + b16;

			int expirationYear = Convert_BCD2Dec(buffer[offset + 0x2]);
			int expirationMonth = Convert_BCD2Dec(buffer[offset + 0x3]);
			int expirationDay = Convert_BCD2Dec(buffer[offset + 0x4]);
			int expirationHour = Convert_BCD2Dec(buffer[offset + 0x5]);
			DateTimeOffset expirationTime = new DateTimeOffset(2000 + expirationYear, expirationMonth, expirationDay, expirationHour, 0, 0, fobTimezoneOffset);

			int startTime = Convert_BCD2Dec(buffer[offset + 0x6]);
			int stopTime = Convert_BCD2Dec(buffer[offset + 0x7]);

			byte validDOW = buffer[offset + 0x8];

			int currentYear = Convert_BCD2Dec(buffer[offset + 0x9]);
			int currentMonth = Convert_BCD2Dec(buffer[offset + 0xA]);
			int currentDay = Convert_BCD2Dec(buffer[offset + 0xB]);
			int currentHour = Convert_BCD2Dec(buffer[offset + 0xC]);
			
			int currentMinute = Convert_BCD2Dec(buffer[offset + 0xD]);

			DateTimeOffset currentFobTime = new DateTimeOffset(2000 + currentYear, currentMonth, currentDay, currentHour, currentMinute, 0, fobTimezoneOffset);

			IFobConstraintsMode constraintsMode = constraintsModeFactory.TotalAccesses;

			int accessesAllowedValue = accesses;
			if (accesses == 399) // 0x18F
			{
				constraintsMode = constraintsModeFactory.VendorsPerDay;
				accessesAllowedValue = secretAccesses;
			}

			KeyAttributes attributes = KeyAttributes.Create(constraintsMode, accessesAllowedValue, startTime, stopTime, validDOW, currentFobTime, expirationTime);
			
			return attributes;
		}

		/// <summary>
		/// Valid for 0 to 99: 59 gives (5 &lt;&lt; 4) + 9 = 0x59.
		/// </summary>
		internal static int Convert_Dec2BCD(int decValue)
		{
			return ((((decValue / 10) << 4) + (decValue % 10)));
		}

		internal static int Convert_BCD2Dec(byte BCDValue)
		{
			// Inverse of Convert_Dec2BCD: 0x59 gives 5 * 10 + 9 = 59.
			return ((BCDValue >> 4) * 10 + ((BCDValue) & 0xf));
		}

		internal static string PrintHex(byte[] bytes)
		{
			// Each byte becomes two uppercase hex digits and a space, so {0x0A, 0xFF} gives "0A FF
			// " and an empty array gives an empty string.
			string formattedBytes = "";
			foreach (byte b in bytes)
			{
				formattedBytes += b.ToString("X2") + " ";
			}
			return formattedBytes;
		}
	}
}
