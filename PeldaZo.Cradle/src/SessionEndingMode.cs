using System;

namespace PeldaZo.Cradle
{
	/// <summary>
	/// The host uses this to decide whether to copy the access trail and whether to trust the
	/// session error.
	/// </summary>
	public enum SessionEndingMode
	{
		/// <summary>
		/// On Normal session end, we expect that everything will be alright.
		/// The host can copy off the access trail, as well as the access
		/// denied event that it should have received, and the sessionerror, if any
		/// </summary>
		Normal,
		/// <summary>
		/// On user requested, we don't expect a real session to have started —
		/// i.e., a fob wasn't presented to the cradle, but rather, user requested
		/// immediately up-front. This is a critical difference. In this case, if
		/// we have a session error still, we should maybe ignore it because it's likely
		/// that the error that we set happened on a previous session's end. Under
		/// no circumstances should we copy any access trail, and under no circumstances
		/// do we expect that a SESSION_ERROR event will have occured.
		/// </summary>
		UserRequested,
		/// <summary>
		/// User cancelled during a session attempt. In this case, we hope that
		/// no access trail has been receieved. Typically, we shouldn't copy any
		/// access trail and we don't expect a session error. However, any session
		/// error that bruteforce set (possibly due to trying to copy access trail
		/// that got lost as a result of the cancel) needs to be handled; i.e., a copy
		/// exception message needs to be shown.
		/// </summary>
		UserCancelled,
		/// <summary>
		/// On command timeout, we don't expect that the cradle echoed back anything
		/// useful; i.e., the cradle got in a funny software state. This causes the
		/// actual timed out command to be locally ignored...
		/// </summary>
		CommandTimeout,
		/// <summary>
		/// On session error, something I/o wise went wrong
		/// </summary>
		Error,
		/// <summary>
		/// General exception occurred (software error) — typically in the lib level
		/// </summary>
		Exception
	}
}
