namespace PeldaZo.AutoTraq.Registration
{
	/// <summary>
	/// Class to encapsulate the parameters passed to the command
	/// </summary>
	internal class StartRegistrationCommandParameters
	{
		/// <summary>
		/// Constructor
		/// </summary>
		public StartRegistrationCommandParameters(string cradleLabel, string stationName, string previouseCradleLabel)
		{
			// Values are stored as given with no checks, so any label or station name may be null
			// or empty.
			CradleLabel = cradleLabel;
			StationName = stationName;
			// The previous cradle label is optional in practice and is carried through unchanged.
			PreviousCradleLabel = previouseCradleLabel;
		}

		/// <summary>
		/// Gets the label of the cradle
		/// </summary>
		public string CradleLabel { get; private set; }

		/// <summary>
		/// Gets the name of the workstation
		/// </summary>
		public string StationName { get; private set; }

		/// <summary>
		/// Gets the label of the previous cradle the device was registered with
		/// </summary>
		public string PreviousCradleLabel { get; private set; }
	}
}
