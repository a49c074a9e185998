using System;
using System.Linq;

namespace PeldaZo.Cradle
{
	/// <summary>
	/// Provides callback to the hosting cradle object.
	/// Different cradle firmware makes use of different sessions when communicating
	/// with a button key. However, hosts such as classes that drive
	/// a secure real-time clock use PeldaZo.Cradle.* in order to serve up access from
	/// a real-time clock in a secure environment. So, in order to fascilitate
	/// communicating events that pertain to the real-time clock and actions
	/// needed by the RTC object, we use ISessionHost as a migration from session
	/// specific events to more generic events needed by the RTC
	/// </summary>
	public interface ISessionHost
	{
		/// <summary>
		/// Hosts receive every session event through these callbacks. The nextCommand argument lets
		/// a session choose what runs next.
		/// </summary>
		void SESSION_HOST_ENDSESSION(Session session, SessionEndingMode mode);
		void SESSION_HOST_NOTIFY_FOBINFORMATION_AVAILABLE(
			Session session, FobInfoParts newFobInfoParts, object data = null);
		void SESSION_HOST_NOTIFY_COMMAND_COMPLETE(
			Session session, CradleCommand currentCommand, CommandCompleteMode mode,
			CradleCommand nextCommand);
		/// <summary>
		/// Same as the command complete callback, except the next command waits for the given delay
		/// before it runs.
		/// </summary>
		void SESSION_HOST_NOTIFY_COMMAND_COMPLETE_DELAYED(
			Session session, CradleCommand currentCommand, CommandCompleteMode mode,
			CradleCommand nextCommand, TimeSpan desiredDelayBeforeExecute);
		void SESSION_HOST_NOTIFY_SESSION_ERROR(
			Session session, ErrorMessage error);
		/// <summary>
		/// The message is a format string filled in from args.
		/// </summary>
		void SESSION_HOST_LOG_MESSAGE(Session session, string category,
			LogLevel level, string message, params object[] args);
	}
}
