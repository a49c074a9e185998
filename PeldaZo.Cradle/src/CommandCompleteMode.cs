namespace PeldaZo.Cradle
{
	/// <summary>
	/// Tells the host how a command finished, and how the next command should be treated.
	/// </summary>
	public enum CommandCompleteMode
	{
		Success,
		Error,		// for these two, NextCommand must
					//  be set to the error mode to  executue
					//  needed for the "ending session" 
					//	states in Access1E and the like
		Timedout,	// for these two, NextCommand is ignored here
		Cancelled	// because we're already ending the session.
					// can be any value other than .EndSession
	}
}
