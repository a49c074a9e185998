using System;

namespace PeldaZo.Cradle
{
	/// <summary>
	/// Interafce allowing IButtonCradle objects to log session events, and IButtonCradle
	/// events.
	///
	/// Any ICradleLogger interface has to be thread safe.
	/// </summary>
	public interface ICradleLogger
	{
		/// <summary>
		/// Implementations must be thread safe. A cradle line carries its state, and a session line
		/// carries the session id instead.
		/// </summary>
		void LogCradleMessage(Guid cradleid, string comPort, CradleState state, string category, LogLevel level, string formattedMessage);
		void LogSessionMessage(Guid cradleid, string comPort, Guid sessionid, string category, LogLevel level, string formattedMessage);
	}
}
