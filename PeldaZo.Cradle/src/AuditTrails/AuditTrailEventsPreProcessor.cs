/*
 * Turns a raw audit-trail memory block read from a lock, together with the uploading fob, into a
 * list of audit events. ProcessRawAuditTrails is the entry point: it may build a top event through
 * TryExtractTopEvent and, for blocks whose bytes 8-23 do not match a fixed pattern, it walks a
 * ring of older entries. Each entry's fob type comes from DetermineFobType, and its time and
 * access type come from PreProcessEventAccessDetails. Factories are fetched lazily from Repository
 * on first property access and are shared by all these methods. Subclasses supply timestamp
 * decoding, time adjustment, the timezone and the info objects attached to events.
 */
using System;
using System.Linq;
using System.Collections;
using System.Collections.Generic;

using PeldaZo.DBO;
using PeldaZo.DBO.Factories;
using PeldaZo.DBO.Locks;
using PeldaZo.DBO.Fobs;
using PeldaZo.DBO.Audit;
using PeldaZo.DBO.Time;

using PeldaZo.Cradle;

namespace PeldaZo.Cradle.AuditTrails
{
	public abstract class AuditTrailEventsPreProcessor
	{
		/// <summary>
		/// Number of history slots read from an old-format block. Each slot is 8 bytes, so the ring
		/// starting at offset 56 spans 80 bytes.
		/// </summary>
		internal const int NUMBER_OF_ATS_PER_LOCK = 10;
		/// <summary>
		/// Pointer value that maps to slot zero. The pointer at byte 52 advances by 2 per slot, so
		/// (ptr - 12) / 2 gives the slot index.
		/// </summary>
		internal const int LOCK_AT_START_PTR = 12;

		private FobTypeFactory _fobTypeFactory;

		private FobFactory _fobFactory;
		private LockFactory _lockFactory;
		private AuditTrailFactory _auditFactory;
		private TimeProvider _timeProvider;

		/// <summary>
		/// Set only after all five lookups succeed, so a missing factory throws again on the next
		/// access rather than leaving half-set state behind.
		/// </summary>
		private bool _factoriesInitialized;

		/// <summary>
		/// Called once per event at the end of PreProcessEventAccessDetails. The returned object is
		/// passed to AuditFactory.CreateEvent with that event.
		/// </summary>
		protected abstract IAuditTrailPreProcessingInfo CreateEventPreProcessingInfo(bool isTopElement, IFobInfo uploadFob,
		                                                                             byte[] rawTimestamp, AccessTimestampType timestampType,
		                                                                             DateTimeOffset accessTime,
		                                                                             AccessType accessType, Guid SessionID,
		                                                                             DateTimeOffset uploadTime);

		/// <summary>
		/// Receives the events in the order they were added, history slots first and the top event
		/// last, before the list is reversed.
		/// </summary>
		protected abstract void AdjustAccessTimes(IList<IAuditEvent> auditEvents, AuditTrailFactory auditTrailFactory);

		/// <summary>
		/// Receives the 20-bit value built by ConvertAndProcessRawTimestamp and a full year (2000
		/// plus the stored refresh year). Any exception it throws is reported to
		/// OnPreProcessingError and rethrown.
		/// </summary>
		protected abstract DateTimeOffset PreProcessRawTimestamp(int rawValue, int refreshYear);

		/// <summary>
		/// Supplies the offset of the fallback time, and is the target zone when non-AutoTraq
		/// events are stamped with the current time.
		/// </summary>
		public abstract TimeZoneInfo AuditEventsTimezone { get; }

		protected AuditTrailEventsPreProcessor()
		{
		}

		/// <summary>
		/// Resolves all five factories from Repository on the first call. A null result throws
		/// FactoryNotConfiguredException naming the required type.
		/// </summary>
		private void EnsureInitializeFactories()
		{
			if (!_factoriesInitialized)
			{
				_fobTypeFactory = (FobTypeFactory) Repository.GetFactory(typeof (FobTypeFactory));

				if (_fobTypeFactory == null)
				{
					throw new FactoryNotConfiguredException(
						"The fob type factory was not configured by the application, or it was not of the correct type (required type is PeldaZo.DBO.Fobs.FobTypeFactory)",
						typeof (FobTypeFactory));
				}

				_fobFactory = (FobFactory) Repository.GetFactory(typeof (FobFactory));

				if (_fobFactory == null)
				{
					throw new FactoryNotConfiguredException(
						"The fob factory was not configured by the application, or it was not of the correct type (required type is PeldaZo.DBO.Fobls.FobFactory)",
						typeof (FobFactory));
				}

				_lockFactory = (LockFactory) Repository.GetFactory(typeof (LockFactory));

				if (_lockFactory == null)
				{
					throw new FactoryNotConfiguredException(
						"The lock factory was not configured by the application, or it was not of the correct type (required type is PeldaZo.DBO.Locks.LockFactory)",
						typeof (LockFactory));
				}

				_auditFactory = (AuditTrailFactory) Repository.GetFactory(typeof (AuditTrailFactory));

				if (_auditFactory == null)
				{
					throw new FactoryNotConfiguredException(
						"The audit events factory was not configured by the application, or it was not of the correct type (required type is PeldaZo.DBO.Audit.AuditTrailFactory)",
						typeof (AuditTrailFactory));
				}

				_timeProvider = (TimeProvider) Repository.GetFactory(typeof (TimeProvider));

				if (_timeProvider == null)
				{
					throw new FactoryNotConfiguredException(
						"The time provider was not configured by the application, or it was not of the correct type (required type is PeldaZo.DBO.Time.TimeProvider)",
						typeof (TimeProvider));
				}

				_factoriesInitialized = true;
			}
		}

		public FobTypeFactory FobTypeFactory
		{
			get
			{
				EnsureInitializeFactories();

				return _fobTypeFactory;
			}
		}

		public FobFactory FobFactory
		{
			get
			{
				EnsureInitializeFactories();

				return _fobFactory;
			}
		}

		private LockFactory LockFactory
		{
			get
			{
				EnsureInitializeFactories();

				return _lockFactory;
			}
		}

		protected AuditTrailFactory AuditFactory
		{
			get
			{
				EnsureInitializeFactories();

				return _auditFactory;
			}
		}

		protected TimeProvider TimeProvider
		{
			get
			{
				EnsureInitializeFactories();

				return _timeProvider;
			}
		}

		/// <summary>
		/// Hook for decoding errors; the default does nothing. In the slot loop and in
		/// TryExtractTopEvent, errors are swallowed after this call, so one bad entry drops only
		/// its own event.
		/// </summary>
		protected virtual void OnPreProcessingError(Exception exc)
		{
		}

		/// <summary>
		/// Builds a 20-bit value from the low nibble of byte 1 and all of bytes 2 and 3, ignoring
		/// byte 0, which carries access-type bits. For example, bytes xx 1A 2B 3C give 0xA2B3C.
		/// </summary>
		protected DateTimeOffset ConvertAndProcessRawTimestamp(byte[] timestamp, int refreshYear)
		{
			int rawTimestampVal = 0;

			rawTimestampVal = rawTimestampVal + (timestamp[1] & 0x0F);
			rawTimestampVal = rawTimestampVal << 8;
			rawTimestampVal = rawTimestampVal + timestamp[2];
			rawTimestampVal = rawTimestampVal << 8;
			rawTimestampVal = rawTimestampVal + timestamp[3];

			try
			{
				return PreProcessRawTimestamp(rawTimestampVal, refreshYear);
			} catch (Exception exc)
			{
				OnPreProcessingError(exc);

				// A decode failure is reported and then rethrown, so the caller's fallback
				// handling applies.
				throw;
			}
		}

		/// <summary>
		/// When the ring is walked, rawAT must hold at least 136 bytes, because a slot can start at
		/// offset 128. The result is in processing order and may be empty.
		/// </summary>
		public virtual IList<IAuditEvent> ProcessRawAuditTrails(ATSequencePointer pointer, byte[] rawAT, IFobInfo currentFobInfo, int lastRefreshYear,
		                                                        Guid sessionID)
		{
			List<IAuditEvent> generatedEvents = new List<IAuditEvent>();
			IAuditEvent topEvent = null;

			// This is only here to ensure our factories are nicely initialized
			var now = TimeProvider.GetLocalTime();

			// Byte 24 is passed where TryExtractTopEvent expects the learned fob type. Byte 49 is
			// passed wherever a lock version number is expected, so it decides the access-type
			// rules for non-AutoTraq fobs.
			int lockVersionNumber = rawAT[24];
			int airAddress = rawAT[49];

			// Separate mains
			byte[] topLockBytes = new byte[4];
			byte[] topRawTimestamp = new byte[4];

			// Head layout: bytes 0-3 are read as the top timestamp and lock source, 4-7 and 8-11
			// as the route and zone fields, and 16-19 and 20-23 as two further 4-byte fields.
			Array.Copy(rawAT, 16, topLockBytes, 0, 4);
			Array.Copy(rawAT, 20, topRawTimestamp, 0, 4);

			byte[] uploadFobBytes = currentFobInfo.EncodedBytes;
			// The session clears the AutoTraq zone bit from the key (ATFobSession); DetermineFobType reads it.
			if (currentFobInfo.IsAutotraq() && currentFobInfo.IsZone())
				uploadFobBytes[1] |= 0x80;

			byte[] rawTopAccessTimestamp = new byte[4];
			Array.Copy(rawAT, 0, rawTopAccessTimestamp, 0, 4);

			byte[] routeFobBytes = new byte[4];
			byte[] zoneFobBytes = new byte[4];

			Array.Copy(rawAT, 4, routeFobBytes, 0, 4);
			Array.Copy(rawAT, 8, zoneFobBytes, 0, 4);

			// DetermineFobType may overwrite uploadFobBytes[0] for AutoTraq zone fobs, so the
			// bytes passed on afterwards can differ from the fob's encoded bytes.
			IFobType currentType = DetermineFobType(uploadFobBytes, routeFobBytes);

			// A top event is attempted only when bytes 0-3 are neither all 0x00 nor all 0xFF, and
			// at least one of them equals the byte at the same position in bytes 8-11.
			if (
				(rawTopAccessTimestamp[0] != 0x00) || (rawTopAccessTimestamp[1] != 0x00) ||
				(rawTopAccessTimestamp[2] != 0x00) || (rawTopAccessTimestamp[3] != 0x00))
			{
				if ((rawTopAccessTimestamp[0] != 0xFF) || (rawTopAccessTimestamp[1] != 0xFF) ||
				    (rawTopAccessTimestamp[2] != 0xFF) || (rawTopAccessTimestamp[3] != 0xFF))
				{
					if ((rawTopAccessTimestamp[0] == zoneFobBytes[0]) ||
						(rawTopAccessTimestamp[1] == zoneFobBytes[1]) ||
						(rawTopAccessTimestamp[2] == zoneFobBytes[2]) ||
						(rawTopAccessTimestamp[3] == zoneFobBytes[3]))
					{
						topEvent = TryExtractTopEvent(lockVersionNumber, currentFobInfo, uploadFobBytes, currentType, rawTopAccessTimestamp,
						                              topLockBytes, topRawTimestamp, routeFobBytes, lastRefreshYear, airAddress, sessionID);
					}
				}
			}

			// When bytes 8-23 match this fixed 16-byte pattern, no history ring is read. A top
			// event is then built from the uploading fob if its bytes are neither all 0x00 nor all
			// 0xFF, replacing any top event found above.
			if ((rawAT[8] == 0x4E) && (rawAT[9] == 0x4F) && (rawAT[10] == 0x41) && (rawAT[11] == 0x43) &&
			    (rawAT[12] == 0x43) && (rawAT[13] == 0x45) && (rawAT[14] == 0x53) && (rawAT[15] == 0x53) && (rawAT[16] == 0x4E) &&
			    (rawAT[17] == 0x4F) && (rawAT[18] == 0x41) && (rawAT[19] == 0x43) && (rawAT[20] == 0x43) && (rawAT[21] == 0x45) &&
			    (rawAT[22] == 0x53) && (rawAT[23] == 0x53))
			{
				if (((uploadFobBytes[0] != 0x00) || (uploadFobBytes[1] != 0x00) || (uploadFobBytes[2] != 0x00) ||
				     (uploadFobBytes[3] != 0x00)) &&
					((uploadFobBytes[0] != 0xFF) || (uploadFobBytes[1] != 0xFF) || (uploadFobBytes[2] != 0xFF) ||
					 (uploadFobBytes[3] != 0xFF)))
				{
					topEvent = TryExtractTopEvent(lockVersionNumber, currentFobInfo, uploadFobBytes, currentType, rawTopAccessTimestamp,
						topLockBytes, topRawTimestamp, routeFobBytes, lastRefreshYear, airAddress, sessionID);
				}
			}
			else
			{
				// This is an old AT
				int ptr = rawAT[52];

				// A zero pointer means no history slots are read.
				if (ptr != 0)
				{
					// Example: ptr 20 gives (20 - 12) / 2 = 4 slots, so reading starts at 56 + 8 *
					// 4 = 88.
					int nAtsPerLock = (ptr - LOCK_AT_START_PTR)/2;
					int sptr = 56 + 8*nAtsPerLock;
					for (int i = 0; i < NUMBER_OF_ATS_PER_LOCK; i++)
					{
						// Wraps the ring. With ptr 20, slots start at 88, 96, 104, 112, 120 and
						// 128, then at 56, 64, 72 and 80, so each of the ten slots is read once.
						if (sptr > 128)
						{
							sptr = 56;
						}

						// Each slot holds 4 fob bytes followed by 4 bytes that serve both for type
						// detection and as the entry's timestamp.
						Array.Copy(rawAT, sptr, uploadFobBytes, 0, 4);
						sptr = sptr + 4;
						Array.Copy(rawAT, sptr, routeFobBytes, 0, 4);
						sptr = sptr + 4;

						// Try process
						try
						{
							currentType = DetermineFobType(uploadFobBytes, routeFobBytes);

							// Slots whose fob bytes are all 0x00 or all 0xFF are skipped as empty.
							if (((uploadFobBytes[0] != 0x00) || (uploadFobBytes[1] != 0x00) || (uploadFobBytes[2] != 0x00) ||
							     (uploadFobBytes[3] != 0x00)) &&
								((uploadFobBytes[0] != 0xFF) || (uploadFobBytes[1] != 0xFF) || (uploadFobBytes[2] != 0xFF) ||
								 (uploadFobBytes[3] != 0xFF)))
							{
								// A slot is also skipped when both of its halves equal this fixed
								// 4-byte value.
								if ((uploadFobBytes[0] != 0x45) || (uploadFobBytes[1] != 0x23) || (uploadFobBytes[2] != 0x12) ||
								    (uploadFobBytes[3] != 0x32) || (routeFobBytes[0] != 0x45) ||
								    (routeFobBytes[1] != 0x23) || (routeFobBytes[2] != 0x12) ||
								    (routeFobBytes[3] != 0x32))
								{
									IFobInfo uploadFob = FobFactory.FobInfoFromBytes(uploadFobBytes, currentType);
									// History entries are attached to a lock built from head bytes
									// 0-3, with no route or zone fob.
									ILock topLock = LockFactory.CreateLockFromEncodedBytes(rawTopAccessTimestamp, null, null);

									// Passes isTopElement as false, and the slot's second half
									// stands in as the timestamp.
									IAuditTrailPreProcessingInfo preProcessed = PreProcessEventAccessDetails(false, currentFobInfo, uploadFob,
									                                                                         routeFobBytes, lastRefreshYear,
																											 airAddress,
									                                                                         sessionID);
									
									IAuditEvent newAt = AuditFactory.CreateEvent(preProcessed.AccessTime, uploadFob, topLock,
									                                             preProcessed.AccessType, preProcessed);

									generatedEvents.Add(OnBeforeAddAuditTrail(newAt));
								}
							}
						} catch (Exception exc)
						{
							OnPreProcessingError(exc);
						}
					}
				}
			}

			// The top event is appended last, so after the reversal below it comes first.
			if (topEvent != null)
			{
				topEvent = OnBeforeAddAuditTrail(topEvent);
                generatedEvents.Add(topEvent);
			}

			if (generatedEvents.Count > 0)
			{
				AdjustAccessTimes(generatedEvents, AuditFactory);

				// Order by process order
				generatedEvents.Reverse();

				// Remove the top AT if required
				if (generatedEvents[0].AccessedLock.IsFobSafe)
				{
					// Drops index 0 when its lock reports IsFobSafe. That entry is the top event
					// when one exists; otherwise it is the last slot read.
					generatedEvents.RemoveAt(0);
				}
			}

			// This is only here to ensure out factories are nicely initialized
			var finally_now = TimeProvider.GetLocalTime();

			return generatedEvents;
		}

		/// <summary>
		/// Builds the top event and returns null after reporting any exception. learnedFobType
		/// chooses the route fob type: 1 and 6 map directly, and any other value goes through
		/// FobTypeFactory.FobTypeFrom.
		/// </summary>
		private IAuditEvent TryExtractTopEvent(int learnedFobType, IFobInfo currentFobInfo, byte[] currentFobBytes,
		                                       IFobType currentFobType,
		                                       byte[] lockIDBytes, byte[] routeFobBytes, byte[] zoneFobBytes, byte[] rawtimestamp,
		                                       int lastRefreshYear, int lockVersionNumber, Guid sessionID)
		{
			IAuditEvent newEvent = null;

			try
			{
				IFobType topFobType = null;

				if (learnedFobType == 1)
				{
					topFobType = FobTypeFactory.P1;
				}
				else if (learnedFobType == 6)
				{
					topFobType = FobTypeFactory.Economy;
				}
				else
				{
					topFobType = FobTypeFactory.FobTypeFrom(learnedFobType);
				}

				IFobInfo topFob = FobFactory.FobInfoFromBytes(currentFobBytes, currentFobType);

				ILock topLock = null;

				// When either the route or the zone bytes are non-zero, the lock is built with
				// both fobs; otherwise it is built from lockIDBytes alone.
				if ((routeFobBytes[0] != 0) || (routeFobBytes[1] != 0) || (routeFobBytes[2] != 0) || (routeFobBytes[3] != 0)
				    || (zoneFobBytes[0] != 0) || (zoneFobBytes[1] != 0) || (zoneFobBytes[2] != 0) || (zoneFobBytes[3] != 0))
				{
					// Emulator API
					if ((FobTypeFactory.Gen1.CompareTo(topFobType) == 0)
					    || (FobTypeFactory.Economy.CompareTo(topFobType) == 0)
					    || (FobTypeFactory.StandardZone.CompareTo(topFobType) == 0)
					    || (FobTypeFactory.StandardRoute.CompareTo(topFobType) == 0))
					{
						// For these four types, either of two fixed route-byte patterns switches
						// the route fob to the emulator type.
						if ((routeFobBytes[0] == 75) && (routeFobBytes[1] == 69) && (routeFobBytes[2] == 89) &&
						    (routeFobBytes[3] == 83))
						{
							topFobType = FobTypeFactory.SwitchRouteEmulator;
						}
						else if ((routeFobBytes[0] == 150) && (routeFobBytes[1] == 90) && (routeFobBytes[2] == 55) &&
						         (routeFobBytes[3] == 103))
						{
							topFobType = FobTypeFactory.SwitchRouteEmulator;
						}
					}

					IFobInfo routeFob = FobFactory.FobInfoFromBytes(routeFobBytes, topFobType);
					// Bit 0x80 of zone byte 1 selects AutoTraq zone, the same bit that
					// DetermineFobType reads from fobBytes[1].
					IFobType zoneFobType = ((zoneFobBytes[1] & 0x80) != 0)
					                       	? FobTypeFactory.AutoTraqZone
					                       	: FobTypeFactory.StandardZone;
					IFobInfo zoneFob = FobFactory.FobInfoFromBytes(zoneFobBytes, zoneFobType);

					topLock = LockFactory.CreateLockFromEncodedBytes(lockIDBytes, routeFob, zoneFob);
				}
				else
				{
					topLock = LockFactory.CreateLockFromEncodedBytes(lockIDBytes);
				}

				// rawtimestamp supplies the time and the access-type bits. lockVersionNumber
				// matters only for non-AutoTraq fobs.
				IAuditTrailPreProcessingInfo preProcessed = PreProcessEventAccessDetails(true, currentFobInfo, topFob, rawtimestamp,
				                                                                         lastRefreshYear, lockVersionNumber, sessionID);

				newEvent = AuditFactory.CreateEvent(preProcessed.AccessTime, topFob, topLock, preProcessed.AccessType, preProcessed);
			} catch (Exception exc)
			{
				OnPreProcessingError(exc);
			}

			return newEvent;
		}

		/// <summary>
		/// Hook that may replace each event before it is added; the default returns the event
		/// unchanged.
		/// </summary>
		protected virtual IAuditEvent OnBeforeAddAuditTrail(IAuditEvent auditTrail)
		{
			return auditTrail;
		}

		/// <summary>
		/// Checks in order: fixed byte prefixes for P1 and for the emulator, then an XOR relation
		/// for Economy, then zone bit 0x10 of timestamp[0] combined with bit 0x80 of fobBytes[1].
		/// Returns null when the route case yields neither 2 nor 4.
		/// </summary>
		protected IFobType DetermineFobType(byte[] fobBytes, byte[] timestamp)
		{
			IFobType type = null;
			bool isAtFromZone = ((timestamp[0] & 0x10) == 0) ? false : true;
			bool isEmeaProductCode = ((fobBytes[1] & 0x80) == 0) ? false : true;

			if ((fobBytes[0] == 0x96) &&
				(fobBytes[1] == 0x5A) &&
				(fobBytes[2] == 0x37))
			{
				type = FobTypeFactory.P1;
			}
			else if ((fobBytes[0] == 0x4b) &&
				(fobBytes[1] == 0x45) &&
				(fobBytes[2] == 0x59) &&
				(fobBytes[3] == 0x53) &&
				(timestamp[0] == 0x57) &&
				(timestamp[1] == 0x54) &&
				(timestamp[2] == 0x48))
			{
				type = FobTypeFactory.SwitchRouteEmulator;
			}
			else
			{
				// Determine economy
				byte[] reversedTs = new byte[4];

				// The result is Economy when timestamp bytes 1-3, XORed with a fixed key, equal
				// fob bytes 0, 3 and 1 in that order.
				reversedTs[0] = (byte)(timestamp[0] ^ 0x45);
				reversedTs[1] = (byte) (timestamp[1] ^ 0x23);
				reversedTs[2] = (byte) (timestamp[2] ^ 0x12);
				reversedTs[3] = (byte) (timestamp[3] ^ 0x32);

				if ((reversedTs[1] == fobBytes[0]) &&
					(reversedTs[2] == fobBytes[3]) &&
					(reversedTs[3] == fobBytes[1]))
				{
					type = FobTypeFactory.Economy;
				}
				else
				{
					if ((isEmeaProductCode == true) && (isAtFromZone == true))
					{
						// First nibble
						byte firstNibble = (byte) ((timestamp[0] & 0x0f) << 4);
						byte secondNibble = (byte) ((timestamp[1] & 0xf0) >> 4);

						fobBytes[0] = (byte)(firstNibble + secondNibble);

						type = FobTypeFactory.AutoTraqZone;
					}
					else if ((isEmeaProductCode == false) && (isAtFromZone == true))
					{
						// Zone
						type = FobTypeFactory.StandardZone;
					}
					else
					{
						// Route
						byte firstNibble = (byte)((timestamp[0] & 0x0f) << 4);
						byte secondNibble = (byte)((timestamp[1] & 0xf0) >> 4);

						// The same nibble pair is read as a number. For example, timestamp bytes
						// 0x00 and 0x40 give 4 (StandardRoute), and 0x00 and 0x20 give 2
						// (AutoTraqRoute).
						int ptype = firstNibble + secondNibble;

					    if (ptype == 2)
					    {
					        type = FobTypeFactory.AutoTraqRoute;
					    }
					    else if (ptype == 4)
					    {
					        type = FobTypeFactory.StandardRoute;
					    }
					}
				}
			}

			return type;
		}

		/// <summary>
		/// Derives the access time and type. Subclasses may override this, but the override still
		/// has to produce the info object itself.
		/// </summary>
		protected virtual IAuditTrailPreProcessingInfo PreProcessEventAccessDetails(bool isTopElement, IFobInfo uploadFob,
		                                                                            IFobInfo accessFob,
		                                                                            byte[] timestamp, int refreshYear, int lockVersionNumber,
		                                                                            Guid sessionID)
		{
			DateTimeOffset accessTime;

			AccessTimestampType timestampType = AccessTimestampType.Temporary;

			AccessType accessType = 0;

			if (accessFob.IsAutotraq())
			{
				try
				{
					// refreshYear is an offset from 2000; for example, 14 becomes 2014.
					accessTime = ConvertAndProcessRawTimestamp(timestamp, 2000 + refreshYear);

					// If more than 30 days in the future, it must be last year.
					//
					// The only time this is generally a pproblem is if a lock is not refreshed for
					//  a long period of time - however, it will be set in the next refresh.
					if ((accessTime - TimeProvider.GetLocalTime()).TotalDays > 30.0)
					{
						accessTime = accessTime.AddYears(-1);
					}

					timestampType = AccessTimestampType.Good;
				} catch
				{
					// WPC Does not die if audit trail is too weird
					DateTime dt = new DateTime(2003, 4, 25, 9, 50, 0);
					// On any decode failure, the time falls back to a fixed date carrying the
					// audit timezone's offset at that date, and the timestamp stays Temporary.
					TimeSpan ts = AuditEventsTimezone.GetUtcOffset(dt);

					accessTime = new DateTimeOffset(2003, 4, 25, 9, 50, 0, ts);
					timestampType = AccessTimestampType.Temporary;
				}

				// Only bits 5-7 of timestamp[0] are used. 0x00 maps to Accepted, and each of the
				// other seven values maps to its own type.
				byte temp = (byte) (timestamp[0] & 0xE0);

				if (temp == 0xE0)
				{
					// bo type 2
					accessType = AccessType.BatteryOutDenied;
				}
				else if (temp == 0xA0)
				{
					// double
					accessType = AccessType.BatteryLowAccept;
				}
				else if (temp == 0x60)
				{
					// bo type 1
					accessType = AccessType.BatteryOutAccept;
				}
				else if (temp == 0x20)
				{
					accessType = AccessType.Test;
				}
				else if (temp == 0xC0)
				{
					accessType = AccessType.ClearValidationPeriod;
				}
				else if (temp == 0x80)
				{
					accessType = AccessType.NextOpenAccepted;
				}
				else if (temp == 0x40)
				{
					accessType = AccessType.Denied;
				}
				else
				{
					accessType = AccessType.Accepted;
				}
			}
			else
			{
				timestampType = AccessTimestampType.Temporary;
				// Non-AutoTraq events carry no decodable time, so they get the current time in the
				// audit timezone, marked Temporary.
				accessTime = TimeZoneInfo.ConvertTime(TimeProvider.GetLocalTime(), AuditEventsTimezone);

				if (FobTypeFactory.SwitchRouteEmulator.Equals(accessFob.Type))
				{
					// The emulator records its result in timestamp[3]: 0x47 means accepted, 0x42
					// means denied, and any other value gives DefaultPasswordResent.
					if (timestamp[3] == 0x47)
					{
						accessType = AccessType.Accepted;
					}
					else if (timestamp[3] == 0x42)
					{
						accessType = AccessType.Denied;
					}
					else
					{
						accessType = AccessType.DefaultPasswordResent;
					}
				}
				else
				{
					// Only versions above 3 record accept or deny, through bit 0x40 of
					// timestamp[0]. Versions 3 and below always give DefaultPasswordResent.
					if (lockVersionNumber > 3)
					{
						if ((timestamp[0] & 0x40) == 0x40)
						{
							accessType = AccessType.Denied;
						}
						else
						{
							accessType = AccessType.Accepted;
						}
					}
					else
					{
						accessType = AccessType.DefaultPasswordResent;
					}
				}
			}

			// The upload time is read separately from the access time, so the two can differ.
			IAuditTrailPreProcessingInfo auditTrailPreProcessorInfo = CreateEventPreProcessingInfo(isTopElement, uploadFob,
			                                                                                       timestamp, timestampType,
			                                                                                       accessTime, accessType, sessionID,
			                                                                                       TimeProvider.GetLocalTime());

			return auditTrailPreProcessorInfo;
		}
	}
}
