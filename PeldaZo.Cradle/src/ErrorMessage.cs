/*
 * Defines a fixed set of named errors. Each one is registered in a shared dictionary under its
 * text key and numbered in registration order. Equality, hashing and ordering all go by the key,
 * and a plain string with the same text counts as equal.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace PeldaZo.Cradle
{
	public class ErrorMessage : IComparable, IComparable<ErrorMessage>
	{
		/// <summary>
		/// Declared before the error fields so static initialisation creates it first. The fields
		/// below then run in textual order, giving UnknownKeyType code 0, FirstGenStdKey code 1,
		/// and so on.
		/// </summary>
		private static Dictionary<string, ErrorMessage> registeredErrors = new Dictionary<string, ErrorMessage>();
		
		// Define ErrorMessages Below:
		public static ErrorMessage UnknownKeyType = new ErrorMessage("Unknown Type");
		public static ErrorMessage FirstGenStdKey = new ErrorMessage("Fist Geneneration Standard Fob");
		public static ErrorMessage NewStandardKeyLooksLikeGen1 = new ErrorMessage("New Standard Fob Looks Like Gen 1");
		public static ErrorMessage SpecialStandardKeyForAC = new ErrorMessage("Sepcial Standard Fob For AC");
		public static ErrorMessage ATPointerOutOfRange = new ErrorMessage("AT Pointer Out Of Range");
		public static ErrorMessage FobVersionOutOfRange = new ErrorMessage("Fob Version Out Of Range");
		public static ErrorMessage CorruptedConstraints = new ErrorMessage("Corrupted Constraints");
		public static ErrorMessage FailedToProgramConstraints = new ErrorMessage("Failed To Program Constraints");
		public static ErrorMessage ClearATFailed = new ErrorMessage("Failed To Clear AT Events Count");
		public static ErrorMessage InvalidInitialMessageReceived = new ErrorMessage("Invalid Initial Message Received");
		public static ErrorMessage InvalidMessageReceived = new ErrorMessage("Invalid Message Received (Unknown Message or Bad Checksum)");
		public static ErrorMessage InvalidSessionState = new ErrorMessage("Cannot Execute Command - Invalid Session State");

		/// <summary>
		/// Subclasses share this registry, so their codes continue the same numbering, and reusing
		/// any existing key throws.
		/// </summary>
		protected ErrorMessage(string key)
		{
			if(registeredErrors.ContainsKey(key))
				throw new Exception(string.Format("Duplicate error registered with key: \"{0}\"", key));

			this.ErrorCode = registeredErrors.Count;
			this.Key = key;
			registeredErrors.Add(key, this);
		}

		public int ErrorCode { get; private set; }

		[DisplayName("Error Message")]
		public string Key { get; private set; }

		public override string ToString()
		{
			return string.Format("{0}.{1}", ErrorCode, Key);
		}

		public override int GetHashCode()
		{
			return this.Key.GetHashCode();
		}

		public override bool Equals(object obj)
		{
			if (obj is ErrorMessage)
			{
				ErrorMessage other = (ErrorMessage)obj;
				return this.Key.Equals(other.Key);
			}

			if (obj is string)
			{
				return this.Key.Equals(obj);
			}

			return false;
		}

		public int CompareTo(object obj)
		{
			if (obj is ErrorMessage)
			{
				ErrorMessage other = (ErrorMessage)obj;
				return this.Key.CompareTo(other.Key);
			}

			if (obj is string)
			{
				return this.Key.CompareTo(obj);
			}

			// Any other type, including null, returns -1, which places this instance before it.
			return -1;
		}

		public int CompareTo(ErrorMessage other)
		{
			// A null other sorts before this instance.
			if (other == null)
				return 1;

			return this.Key.CompareTo(other.Key);
		}
	}
}
