/*
 * Holds constraints decoded from a cradle reply as an immutable IFobConstraints value. Create and
 * Clone set every field at once. The day-of-week byte answers IsEnabled and IsValid. CompareTo
 * works as a field-by-field equality test, and Equals relies on it.
 */
using System;
using PeldaZo.DBO;
using PeldaZo.DBO.Fobs;

namespace PeldaZo.Cradle
{	
	/// <summary>
	/// This class knows nothing about how to read it's information 
	/// from the Cradle.  It is created via the static (factory) 
	/// method, Create, after the key info has been read from 
	/// the Cradle.  It contains information concerning what
	/// the Cradle reports as the current key constraints.
	/// </summary>	
	internal sealed class KeyAttributes : IFobConstraints
	{
		private KeyAttributes() {}

		internal static KeyAttributes Create(IFobConstraintsMode constraintsMode, int totalAccesses, int startTime
			, int stopTime, byte validDOW, DateTimeOffset fobReportedCurrentTime, DateTimeOffset fobReportedExpirationTime)
		{
			KeyAttributes attributes = new KeyAttributes();

			attributes.ReportedFobTime = fobReportedCurrentTime;
			attributes.ExpirationTime = fobReportedExpirationTime;
			attributes.StopTime = stopTime;
			attributes.StartTime = startTime;
			attributes.ConstraintsMode = constraintsMode;
			attributes.AccessesAllowed = totalAccesses;
			attributes.ValidDOW = validDOW;

			return attributes;
		}

		internal IFobConstraints Clone()
		{			
			KeyAttributes attributes = new KeyAttributes();

			attributes.ReportedFobTime = this.ReportedFobTime;
			attributes.ExpirationTime = this.ExpirationTime;
			attributes.StopTime = this.StopTime;
			attributes.StartTime = this.StartTime;
			attributes.ConstraintsMode = this.ConstraintsMode;
			attributes.AccessesAllowed = this.AccessesAllowed;
			attributes.ValidDOW = this.ValidDOW;

			return attributes;
		}

		#region IFobConstraints Members

		public byte ValidDOW { get; private set; }
		public int AccessesAllowed { get; private set; }
		public IFobConstraintsMode ConstraintsMode { get; private set; }
		public DateTimeOffset ReportedFobTime { get; private set; }
		public DateTimeOffset ExpirationTime { get; private set; }
		/// <summary>
		/// Counts calendar days between local dates, ignoring time of day. A reported time of 23:00
		/// on day 1 and an expiration at 00:00 on day 3 gives 2. A reported time past the
		/// expiration gives 0.
		/// </summary>
		public int DaysUntilExpiration
		{
			get
			{
				if (this.ReportedFobTime > this.ExpirationTime)
					return 0;
				return (int)(this.ExpirationTime.LocalDateTime.Date - this.ReportedFobTime.LocalDateTime.Date).TotalDays;
			}
		}
		public int StartTime { get; private set; }
		public int StopTime { get; private set; }
		/// <summary>
		/// Bit 7 set means disabled, as written by SerializeConstraintsInfo.
		/// </summary>
		public bool IsEnabled { get { return (this.ValidDOW & 0x80) == 0; } }
		public bool IsValid(DayOfWeek day)
		{
			// Sunday is 0, so Sunday tests 0x01 and Saturday tests 0x40.
			return (this.ValidDOW & (0x01 << (int)day)) != 0;
		}

		#region IDBObject Members

		/// <summary>
		/// These record members are not supported: IsComplete and UpdateFrom throw
		/// NotSupportedException, and UniqueId always reads null and ignores assignments.
		/// </summary>
		public bool IsComplete { get { throw new NotSupportedException(); } }
		public System.IComparable UniqueId { get { return null; } set { /* Nothing Happens */ } }
		public void UpdateFrom(IDBObject dbobject) { throw new NotSupportedException(); }

		#endregion

		#endregion

		public override bool Equals(object obj)
		{
			// Any IComparable goes through CompareTo, which returns 1 for anything that is not a
			// KeyAttributes.
			if (obj is System.IComparable)
				return CompareTo(obj) == 0;
			return base.Equals(obj);
		}

		/// <summary>
		/// Returns only 0 or 1, so it tests equality rather than ordering. Fields are checked in
		/// turn, and the first difference returns 1.
		/// </summary>
		public int CompareTo(object obj)
		{
			if (ReferenceEquals(this, obj)) return 0;

			KeyAttributes other = obj as KeyAttributes;

			if (other == null) return 1;
			// UniqueId is always null on this type, so between two KeyAttributes this check always
			// passes.
			if ((other.UniqueId == null && this.UniqueId != null)
				|| (other.UniqueId != null
					&& other.UniqueId.CompareTo(this.UniqueId) != 0)) return 1;
			if (other.AccessesAllowed.CompareTo(this.AccessesAllowed) != 0) return 1;
			if (other.DaysUntilExpiration.CompareTo(this.DaysUntilExpiration) != 0) return 1;
			if (other.IsEnabled != this.IsEnabled) return 1;
			if (other.StartTime != this.StartTime) return 1;
			if (other.StopTime != this.StopTime) return 1;
			if (other.ConstraintsMode == null && this.ConstraintsMode != null) return 1;
			if (other.ConstraintsMode != null && this.ConstraintsMode == null) return 1;
			// Modes are matched by ConstraintsModeID, not by reference.
			if (other.ConstraintsMode != null
				&& other.ConstraintsMode.ConstraintsModeID.CompareTo(this.ConstraintsMode.ConstraintsModeID) != 0)
				return 1;
			if (other.ExpirationTime != this.ExpirationTime) return 1;
			if (other.ReportedFobTime != this.ReportedFobTime) return 1;
			if (other.ValidDOW != this.ValidDOW) return 1;
			
			return 0;
		}
	}
}
