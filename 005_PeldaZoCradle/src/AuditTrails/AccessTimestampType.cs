namespace PeldaZo.Cradle.AuditTrails
{
	/// <summary>
	/// How far an access timestamp can be trusted as read.
	/// </summary>
	public enum AccessTimestampType
	{
		Good,
		Temporary,
		Adjusted
	}
}
