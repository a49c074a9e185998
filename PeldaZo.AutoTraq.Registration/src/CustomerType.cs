namespace PeldaZo.AutoTraq.Registration
{
	/// <summary>
	/// One customer category of the registration server, as listed by its GETCUSTTYPES reply (id and name).
	/// </summary>
	internal class CustomerType
	{
		/// <summary>
		/// The category used when the server's record names none.
		/// </summary>
		public static readonly CustomerType Unknown = new CustomerType(0, "Unknown");

		/// <summary>
		/// Constructor
		/// </summary>
		public CustomerType(int id, string name)
		{
			Id = id;
			Name = name;
		}

		/// <summary>
		/// Gets the server's id of the category, sent back as &lt;custtype&gt;
		/// </summary>
		public int Id { get; private set; }

		/// <summary>
		/// Gets the display name of the category
		/// </summary>
		public string Name { get; private set; }
	}
}
