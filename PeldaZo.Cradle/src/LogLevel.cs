namespace PeldaZo.Cradle
{
	/// <summary>
	/// Ordered from most to least severe, so a lower value always means higher severity.
	/// </summary>
	public enum LogLevel
	{
		Critical,			// highest level of severity
		Error,
		Warning,
		Info,				// this is where we should be logging "idling" for example
		InfoPlus,			// this is where we should log things like
							//		cradle disconnected
							//		cradle resetting
							//      screen-off mode
							// as well as copying access/access denied entry
							// and other such things
		Verbose,
		VerbosePlus		// use verbose-plus for critical points of code debugging
	}
}
