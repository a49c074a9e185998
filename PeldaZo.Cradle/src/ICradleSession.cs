using System;
using System.Collections.Generic;

namespace PeldaZo.Cradle
{
	/// <summary>
	/// Exposes a subset of session information for public consumption.
	/// ISessionHost classes would never want to be exposing this object, but
	/// external clients would.
	/// </summary>
	public interface ICradleSession
	{
		// Identify users / sessions
		Guid SessionID { get; }
		/// <summary>
		/// Errors holds every ErrorMessage that the session has added.
		/// </summary>
		DateTimeOffset StartTime { get; }

		// Provide friendly information on session
		CradleCommand CurrentCommand { get; }
		bool IsCurrentCommandUserRequested { get; }
		PeldaZo.DBO.Fobs.IFobInfo CurrentFobInfo { get; }

		// Provide error handling
		IEnumerable<ErrorMessage> Errors { get; }
	}
}
