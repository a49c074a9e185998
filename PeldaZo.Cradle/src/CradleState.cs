namespace PeldaZo.Cradle
{
	/// <summary>
	/// Represents the state of a cradle object.
	/// The state of a session has precendence above
	/// the state of the cradle. In other words, if
	/// the cardle is executing CradleCommand.DelayedRquestConfirminit
	/// but there is a session object in the cradle object's 
	/// CurrentSession property, then the cradle's object State property
	/// WILL be Busy.
	/// </summary>
	public enum CradleState
	{
		/// <summary>
		/// When a session is present, the cradle reports Busy whatever command it is running.
		/// </summary>
		NotConnected,

		Resetting,
		Idle,
		Busy,
		Requesting,
		DelayedRequesting
	}
}
