using System;
using System.Security.Cryptography;

namespace PeldaZo.Cradle
{
	/// <summary>
	/// Model object representing the id of the cradle.
	/// </summary>
	public class CradleID
	{
		private byte[] hardwareIdBytes;
		private byte[] hashedBytes;
		/// <summary>
		/// The unavailable cradle 
		/// </summary>
		public static readonly CradleID Unavailable = new CradleID();

		/// <summary>
		/// Unavailable has HardwareID 0 and Guid.Empty. Equals compares only HardwareID, so it
		/// equals new CradleID(0), even though that instance gets a hash-derived Guid.
		/// </summary>
		private CradleID()
		{
			this.HardwareID = 0;
			this.hardwareIdBytes = new byte[4];
			this.Guid = Guid.Empty;
			this.hashedBytes = new byte[16];
		}

		public CradleID(int hardwareId)
		{
			this.HardwareID = hardwareId;
			this.hardwareIdBytes = new byte[4];
			// Little-endian order, for example 0x12345678 becomes {0x78, 0x56, 0x34, 0x12}.
			this.hardwareIdBytes[3] = (byte)((hardwareId >> 24) & 0xFF);
			this.hardwareIdBytes[2] = (byte)((hardwareId >> 16) & 0xFF);
			this.hardwareIdBytes[1] = (byte)((hardwareId >> 8) & 0xFF);
			this.hardwareIdBytes[0] = (byte)((hardwareId >> 0) & 0xFF);

			InitInternal();
		}

		public CradleID(byte[] bytes, int offset)
		{
			this.hardwareIdBytes = new byte[4];
			// Array.Copy throws unless offset + 4 <= bytes.Length.
			Array.Copy(bytes, offset, hardwareIdBytes, 0, 4);
			// Inverse of the int constructor. A byte 3 of 0x80 or more shifts into the sign bit
			// and gives a negative id.
			this.HardwareID = (hardwareIdBytes[3] << 24)
				+ (hardwareIdBytes[2] << 16)
				+ (hardwareIdBytes[1] << 8)
				+ hardwareIdBytes[0];

			InitInternal();
		}

		private void InitInternal()
		{
			using (SHA256 sha256 = SHA256.Create())
			{
				// BitConverter uses the host's byte order, so the hash input need not match
				// hardwareIdBytes.
				this.hashedBytes = sha256.ComputeHash(BitConverter.GetBytes(this.HardwareID));
			}

			byte[] guidBytes = new byte[16];
			// SHA-256 yields 32 bytes, folded into 16 as guidBytes[i] = hash[i] ^ hash[i + 16].
			// The same id always gives the same Guid.
			for (int i = 0; i < hashedBytes.Length; i++)
			{
				guidBytes[i % 16] = (byte)(guidBytes[i % 16] ^ hashedBytes[i]);
			}
			this.Guid = new Guid(guidBytes);
		}

		/// <summary>
		/// The Hardware Id.
		/// </summary>
		public int HardwareID { get; private set; }

		/// <summary>
		/// An alternate unique indentifier, this id is generated from the <see cref="HardwareID"/>.
		/// </summary>
		public Guid Guid { get; private set; }

		/// <summary>
		/// Get a copy of the bytes of the <see cref="HardwareID"/>.
		/// </summary>
		/// <returns>an array of the bytes</returns>
		public byte[] GetHardwareIDBytes()
		{
			// Returns a clone so callers cannot alter the stored bytes.
			return (byte[])this.hardwareIdBytes.Clone();
		}

		/// <summary>
		/// Get a copy of the hashed bytes of the <see cref="HardwareID"/>.
		/// </summary>
		/// <returns>an array of the bytes</returns>
		public byte[] GetHashedBytes()
		{
			return (byte[])this.hashedBytes.Clone();
		}

		/// <summary>
		/// Overrides <see cref="Object.GetHashCode"/>.
		/// </summary>
		/// <returns>Based on the <see cref="HardwareID"/></returns>
		public override int GetHashCode()
		{
			// Matches Equals, which also uses only HardwareID.
			return this.HardwareID.GetHashCode();
		}

		/// <summary>
		/// Overrides <see cref="Object.Equals"/>
		/// </summary>
		/// <param name="obj"><see cref="CradleID"/> object to compare against</param>
		/// <returns>true if the hardware ids are equal, otherwise false</returns>
		public override bool Equals(object obj)
		{
			if (!ReferenceEquals(obj, null)
				&& obj is CradleID)
			{
				return this.HardwareID.Equals(((CradleID)obj).HardwareID);
			}
			return false;
		}

		/// <summary>
		/// Overrides <see cref="Object.ToString"/>.
		/// </summary>
		public override string ToString()
		{
			return this.Guid.ToString();
		}
	}
}
