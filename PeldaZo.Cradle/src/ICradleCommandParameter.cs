using System.Linq;

namespace PeldaZo.Cradle
{
	/// <summary>
	/// Represents data that can be serialized to a byte array and
	/// also de-serialized to an object from an array of bytes.
	/// 
	/// This is primarily used for command parameters being sent
	/// over a connection to an IButtonCradle.
	/// </summary>
	public interface ICradleCommandParameter
	{
		/// <summary>
		/// Deserialize reads from the given offset and returns the object it built, so callers must
		/// cast the result.
		/// </summary>
		byte[] Serialize();
		object Deserialize(byte[] buffer, int offset);
	}
}
