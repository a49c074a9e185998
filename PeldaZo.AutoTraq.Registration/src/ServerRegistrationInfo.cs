/*
 * Holds a customer's registration details as settable properties and copies them into new
 * instances, with two shared instances at default values that mark lookup outcomes.
 */
using System;

namespace PeldaZo.AutoTraq.Registration
{
	class ServerRegistrationInfo : ICloneable
	{
		/// <summary>
		/// Constructor
		/// </summary>
		public ServerRegistrationInfo()
		{
			
		}
		/// <summary>
		/// NotFound and InternalError are separate instances with every property at its default, so
		/// they can be told apart only by reference, not by content.
		/// </summary>
		public static readonly ServerRegistrationInfo NotFound = new ServerRegistrationInfo();
		public static readonly ServerRegistrationInfo InternalError = new ServerRegistrationInfo();
		#region Public properties

		public string Title { get; set;}
		public string FirstName { get; set; }
		public string LastName { get; set; }
		public string Address { get; set; }
		public string City { get; set; }
		public string State { get; set; }
		public string Country { get; set; }
		public string Zip { get; set; }
		public string Phone { get; set; }
		public string Email { get; set; }
		public string Fax { get; set; }
		public CustomerType CustomerType { get; set; }
		public string CustTypeInfo1 { get; set; }
		public string CustTypeInfo2 { get; set; }
		public string CustTypeInfo3 { get; set; }
		public Version SoftwareVersion { get; set;} 
		public string SoftwareLabel { get; set; }
		public string CradleLabel { get; set; }
		public string SystemID { get; set; }
		public string StationName { get; set; }
		public string PreviousCradleLabel { get; set; }
		#endregion // Public properties
		#region ICloneable
		/// <summary>
		/// Builds a new instance with every declared property assigned from this one. String and
		/// Version values are shared by reference, and both types are immutable. A clone of
		/// NotFound or InternalError is a different reference and no longer matches that marker.
		/// </summary>
		public object Clone()
		{
			return new ServerRegistrationInfo
				{
					Title = Title,
					FirstName = FirstName,
					LastName = LastName,
					Address = Address,
					City = City,
					Country = Country,
					State = State,
					Zip = Zip,
					Phone = Phone,
					Email = Email,
					Fax = Fax,
					CustomerType = CustomerType,
					CustTypeInfo1 = CustTypeInfo1,
					CustTypeInfo2 = CustTypeInfo2,
					CustTypeInfo3 = CustTypeInfo3,
					CradleLabel = CradleLabel,
					SoftwareLabel = SoftwareLabel,
					StationName = StationName,
					SystemID = SystemID,
					PreviousCradleLabel = PreviousCradleLabel,
					SoftwareVersion = SoftwareVersion
				};
		}

		#endregion
	}
}
