namespace PeldaZo.Cradle.AuditTrails
{
	/// <summary>
	/// How far an access timestamp can be trusted as read.
	/// </summary>
	public enum AccessTimestampType
	{
		Good,
		Temporary,
		Adjusted,
		// not read from a fob: demo data, events read back from the server or the local database
		Unknown,
		ServerTime,
		Calculated
	}
}
