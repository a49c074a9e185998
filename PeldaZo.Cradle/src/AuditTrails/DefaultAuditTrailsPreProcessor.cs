using System;
using System.Collections.Generic;
using System.Linq;
using PeldaZo.DBO.Audit;
using PeldaZo.DBO.Fobs;

namespace PeldaZo.Cradle.AuditTrails
{
    public class DefaultAuditTrailsPreProcessor : AuditTrailEventsPreProcessor
    {
        #region public static interface
        /// <summary>
        /// Created eagerly when the type initialises, so every caller shares one instance and the
        /// protected constructor keeps others from making more.
        /// </summary>
        static AuditTrailEventsPreProcessor _instance = new DefaultAuditTrailsPreProcessor();             
        /// <summary>
        /// Returns the singleton pre-processor for raw/si audit trails
        /// </summary>
        public static AuditTrailEventsPreProcessor Instance
        {
            get { return _instance; }
        }
        #endregion // public static interface

        #region constructors
        protected DefaultAuditTrailsPreProcessor() { ; }
        #endregion // constructors

        /// <summary>
        /// When pre-processing audit events data, we may need to pass information to the audit factory
        /// to be embedded in the audit event, and available for post-processing.
        /// 
        /// To do this, we create an audit event pre-processing info object. the AuditEventPreProcessor
        /// will then be used by the AuditTrailPostProcessor to process the audit events and determine
        /// the correct times
        /// </summary>
        /// <param name="isTopElement">if this event is the top element in the audit trail</param>
        /// <param name="uploadFob">the fob that was used to upload this data</param>
        /// <param name="rawTimestamp">the raw timestamp</param>
        /// <param name="timestampType">the type of data that we stored</param>
        /// <param name="accessTime">the access time for this event if we were creating it right now</param>
        /// <param name="accessType">the access type for this event if we were creating it right now</param>
        /// <param name="SessionID">the id of the current session</param>
        /// <param name="uploadTime">the upload time of this event, if it were uploaded right now</param>
        /// <returns></returns>
        protected override IAuditTrailPreProcessingInfo CreateEventPreProcessingInfo(bool isTopElement, IFobInfo uploadFob, byte[] rawTimestamp, AccessTimestampType timestampType, DateTimeOffset accessTime, AccessType accessType, Guid SessionID, DateTimeOffset uploadTime)
        {
            // Every pre-processing info built here carries the session, upload fob and raw
            // timestamp, so later adjustments can rebuild an event without recomputing them.
            return new DefaultAuditEventPreProcessingInfo(SessionID, uploadFob, uploadTime, isTopElement, timestampType, rawTimestamp, accessTime, accessType);
        }

        /// <summary>
        /// This function is used when we are post-processing audit trails. The event that was created in the SI TrySet or RAW TrySet might turn out to be
        /// different than was what found in the audit trails, so we need to create a custom preprocessing info for the specific case we are looking at,
        /// because re-computing the process is expensive
        /// </summary>
        /// <param name="originalPreProcessInfo">the original event pre-processing info that was created with the audit event in TrySetxxxAuditTrail()</param>
        /// <param name="timestampType">the type of time we've found</param>        
        /// <param name="accessTime">the access time of the event we'll create in Post-processing</param>
        /// <param name="accessType">the access type of the event, typically the same as in the original info we got, but included here in case</param>
        /// <returns></returns>
        protected virtual IAuditTrailPreProcessingInfo GetModifiedEventPreProcessingInfo(IAuditTrailPreProcessingInfo originalPreProcessInfo, AccessTimestampType timestampType, DateTimeOffset accessTime, AccessType accessType)
        {
            // The cast assumes the info was built by CreateEventPreProcessingInfo above; any other
            // implementation gives null and the next line throws, which the adjust loops pass to
            // OnPreProcessingError.
            var originalInfo = originalPreProcessInfo as DefaultAuditEventPreProcessingInfo;
            // Only the timestamp type, access time and access type change; session, upload fob,
            // upload time, top flag and raw bytes are carried over unchanged.
            return this.CreateEventPreProcessingInfo(originalInfo.IsTop, originalInfo.UploadFob, originalInfo.RawTimestamp, timestampType, accessTime, accessType, originalInfo.SessionID, originalInfo.UploadTime);
        }

        /// <summary>
        /// Adjusts the computed access times on autotraq's and on events with temporary times so that they fall under the [lab_start, lab_now] range
        /// </summary>
        /// <param name="auditEvents"></param>
        /// <param name="auditFactory"></param>
        protected override void AdjustAccessTimes(IList<IAuditEvent> auditEvents, AuditTrailFactory auditFactory)
        {
            // Order matters: autotraq times are fixed first because both later passes use autotraq
            // times as their reference, and temporary times are settled before fob safe unlocks
            // are placed after autotraq events.
            AdjustAutoTraqTimes(auditEvents, auditFactory);
            AdjustTemporaryTimes(auditEvents, auditFactory);
            AdjustFobSafeTimes(auditEvents, auditFactory);
        }

        /// <summary>
        /// Adjusts autotraqs so that the first event at face value 1 year earlier than todays time is not adjusted
        /// </summary>
        /// <param name="auditEvents"></param>
        /// <param name="auditFactory"></param>
        protected virtual void AdjustAutoTraqTimes(IList<IAuditEvent> auditEvents, AuditTrailFactory auditFactory)
        {
            if (auditEvents == null || auditEvents.Count == 0) return;

            // The list is walked newest to oldest, so the last entry is the first reference; when
            // it is null the current local time in the audit timezone stands in.
            var lastEvent = auditEvents[auditEvents.Count - 1];
            var now = lastEvent == null ? TimeZoneInfo.ConvertTime(TimeProvider.GetLocalTime(), this.AuditEventsTimezone) : lastEvent.AccessTime;

            // Each event is checked against the next newer one, so a correction shifts the
            // reference for everything older.
            for (int i = auditEvents.Count - 1; i >= 0; i--)
            {
                try
                {
                    var evnt = auditEvents[i];
                    if (evnt == null) continue;
                    var ppInfo = auditEvents[i].PreProcessingInfo as IAuditTrailPreProcessingInfo;
                    if (ppInfo == null) continue;
                    // autotraq time check - should not be set in the future
                    if (evnt.AccessFob != null && evnt.AccessFob.IsAutotraq())
                    {
                        // this is an autotraq, if the time is 'way in the future', then shift it back
                        if ((evnt.AccessTime - now).TotalHours > 3.0)
                        {                            
                            var modPP = GetModifiedEventPreProcessingInfo(ppInfo, ppInfo.TimestampType, evnt.AccessTime.AddYears(-1), evnt.AccessType);
                            // Events are rebuilt through the factory rather than changed in place,
                            // and the list slot is replaced.
                            evnt = auditFactory.CreateEvent(evnt.AccessTime.AddYears(-1), evnt.AccessFob, evnt.AccessedLock, evnt.AccessType, modPP);
                            auditEvents[i] = evnt;
                            ppInfo = modPP;
                        }
                    }
                    // Non-autotraq events also become the reference, so an autotraq is compared
                    // only with its newer neighbour, whatever that neighbour is.
                    now = evnt.AccessTime;
                }
                catch (Exception ex)
                {
                    // A failure on one event is reported and skipped so the remaining events are
                    // still processed.
                    OnPreProcessingError(ex);
                }
            }        
        }

        /// <summary>
        /// Adjusts the temporary events so that they are excluded from the range [2000, lastnon-temp]
        /// </summary>
        /// <param name="auditEvents"></param>
        /// <param name="auditFactory"></param>
        protected virtual void AdjustTemporaryTimes(IList<IAuditEvent> auditEvents, AuditTrailFactory auditFactory)
        {
            if (auditEvents == null || auditEvents.Count == 0) return;
            // The reference starts at the newest event, or the current local time when that entry
            // is null.
            var lastNonTemp = auditEvents[auditEvents.Count - 1] == null ? TimeZoneInfo.ConvertTime(TimeProvider.GetLocalTime(), this.AuditEventsTimezone) : auditEvents[auditEvents.Count - 1].AccessTime;
            for (int i = auditEvents.Count - 1; i >= 0; i--)
            {
                try
                {
                    var evnt = auditEvents[i];
                    if (evnt == null) continue;
                    var ppInfo = auditEvents[i].PreProcessingInfo as IAuditTrailPreProcessingInfo;
                    if (ppInfo == null) continue;

                    // temporary event check -- should not fall between 2000 and and last time
                    if (ppInfo.TimestampType == AccessTimestampType.Temporary)
                    {
                        // Every temporary event is placed 5 seconds before the next newer event
                        // and marked Adjusted, so a run of temporaries steps back 5 seconds each,
                        // e.g. 12:00:00, 11:59:55, 11:59:50.
                        var modPP = GetModifiedEventPreProcessingInfo(ppInfo, AccessTimestampType.Adjusted, lastNonTemp.AddSeconds(-5.0), evnt.AccessType);
                        evnt = auditFactory.CreateEvent(lastNonTemp.AddSeconds(-5.0), evnt.AccessFob, evnt.AccessedLock, evnt.AccessType, modPP);                        
                        auditEvents[i] = evnt;
                        ppInfo = modPP;
                    }
                    // Adjusted events become the reference too, which is what produces the
                    // 5-second staircase.
                    lastNonTemp = evnt.AccessTime;
                }
                catch (Exception ex)
                {
                    OnPreProcessingError(ex);
                }
            }
        }

        /// <summary>
        /// Adjust fobsafe unlock times so that they occur after the last locked event
        /// </summary>
        /// <param name="auditEvents"></param>
        /// <param name="auditFactory"></param>
        protected virtual void AdjustFobSafeTimes(IList<IAuditEvent> auditEvents, AuditTrailFactory auditFactory)
        {
            // Unlike the two passes above, this one walks oldest to newest and needs a non-null
            // first event as its starting reference.
            if (auditEvents == null || auditEvents.Count == 0 || auditEvents[0] == null) return;
            var lastAutoTraq = auditEvents[0].AccessTime;
            bool adjustRequired = false;
            var lastEvent = auditEvents[0].AccessTime;

            for (int i = 0; i < auditEvents.Count; i++)
            {
                try
                {
                    var evnt = auditEvents[i];
                    if (evnt == null) continue;
                    var ppInfo = auditEvents[i].PreProcessingInfo as IAuditTrailPreProcessingInfo;
                    if (ppInfo == null) continue;

                    // Assumes every non-null event has an access fob; a null fob throws here and
                    // the event is skipped through OnPreProcessingError.
                    if (evnt.AccessFob.IsAutotraq())
                    {
                        lastAutoTraq = evnt.AccessTime;
                        // An autotraq that is not after the latest computed fob safe unlock is
                        // moved to one second after it, so a lock never appears before the unlock
                        // it follows.
                        if (adjustRequired && lastEvent >= lastAutoTraq)
                        {
                            // fobsafe time after the lock time                            
                            Console.WriteLine("Lock time detected before unlock time --> adjusting lock time (" + lastAutoTraq + " to " + lastEvent.AddSeconds(1.0) + ")");
                            lastAutoTraq = lastEvent.AddSeconds(1.0);
                            // The moved autotraq is marked Good and its access type is forced to
                            // Button.
                            var adjPreProcess = GetModifiedEventPreProcessingInfo(ppInfo, AccessTimestampType.Good, lastAutoTraq, AccessType.Button);
                            evnt = auditFactory.CreateEvent(lastAutoTraq, evnt.AccessFob, evnt.AccessedLock, AccessType.Button, adjPreProcess);
                            auditEvents[i] = evnt;
                            ppInfo = adjPreProcess;
                        }
                    }
                    else if (evnt.AccessedLock.IsFobSafe)
                    {
                        var raw = ppInfo.GetRawTimestampBytes();
                        // The first four raw timestamp bytes are read big-endian as a counter of
                        // elapsed ticks since the previous autotraq; e.g. 00 00 03 D1 gives 977.
                        long accessTicks = ((raw[0] << 24) + (raw[1] << 16) + (raw[2] << 8) + (raw[3]));
                        // Below 75 ticks the delta works out under 5 seconds and the clamp on the
                        // next lines raises it to 5.
                        if (accessTicks < 75)
                        {
                            Console.WriteLine("Counter indicates a very low delta: " + accessTicks + ". Reference time was: " + lastAutoTraq.ToString() + ". Forcing delta to minimum 5 seconds");
                        }
                        // 15.25 ticks are taken as one second and the result is truncated, never
                        // below 5; e.g. 977 ticks gives 64 seconds.
                        int seconds = (int)(Math.Max(accessTicks / 15.25, 5.0));
                        var m = seconds % 60;
                        // Whole minutes and second 59 are pulled back to second 58 of the same
                        // minute; e.g. 120 becomes 178 and 119 becomes 118.
                        if (m == 0 || m > 58)
                        {
                            var newSeconds = 60 * (seconds / 60) + 58;
                            Console.WriteLine("Computed unlock time: " + seconds + " seconds --> adjust to " + newSeconds + " (" + lastAutoTraq.AddSeconds(seconds) + " --> " + lastAutoTraq.AddSeconds(newSeconds) + ")");
                            seconds = newSeconds;
                        }
                        
                        // Unlock time is the latest autotraq time plus the computed delta, so it
                        // depends on the autotraq adjustments already made above.
                        var newAccess = lastAutoTraq.AddSeconds(seconds);
                        var e_pre = this.GetModifiedEventPreProcessingInfo(ppInfo, AccessTimestampType.Good, newAccess, AccessType.Button);
                        
                        // The fob is rebuilt from its encoded bytes as the keypad emulator fob
                        // type before the event is recreated.
                        var fobsafe2 = FobFactory.FobInfoFromBytes(evnt.AccessFob.EncodedBytes, FobTypeFactory.FobSafeKeypadEmulator);                        
                        evnt = auditFactory.CreateEvent(newAccess, fobsafe2, evnt.AccessedLock, AccessType.Button, e_pre);
                        auditEvents[i] = evnt;
                        ppInfo = e_pre;
                        // Sets the reference that a later autotraq must be after, and arms that
                        // check.
                        lastEvent = newAccess;
                        adjustRequired = true;
                    }
                }
                catch (Exception ex)
                {
                    OnPreProcessingError(ex);
                }
            }
        }

        /// <summary>
        /// Converts raw timestamps into dates
        /// </summary>
        /// <param name="rawValue"></param>
        /// <returns></returns>
        protected override DateTimeOffset PreProcessRawTimestamp(int rawValue, int refreshYear)
        {            
            // Minutes in a leap year (366 × 1440); nonLeapThreshold is 365 × 1440.
            int leapThreshold = 525600 + 1440;
            int nonLeapThreshold = 525600;            

            int year, month, day, hour, minute;

            if (System.DateTime.IsLeapYear(refreshYear))
            {
                // Raw values count minutes from the start of the refresh year; values past a full
                // year roll into the next year.
                if (rawValue > leapThreshold)
                {
                    // events created after the feb29 refresh  
                    rawValue -= nonLeapThreshold;                                        
                    year = refreshYear + 1;
                }
                else if (rawValue > 84960)
                {
                    rawValue += 1440;
                    year = refreshYear;
                }
                else
                {
                    // all other dates on leap year
                    year = refreshYear;
                }
            }
            else if (System.DateTime.IsLeapYear(refreshYear + 1))
            {
                // 84960 is 59 days of minutes, the end of 28 Feb; past that point in the leap year
                // after refresh, a day is added for 29 Feb.
                if (rawValue > nonLeapThreshold + 84960)
                {
                    // events created after feb29
                    rawValue -= nonLeapThreshold;
                    rawValue += 1440;
                    year = refreshYear + 1;
                }
                else if (rawValue > nonLeapThreshold)
                {
                    rawValue -= nonLeapThreshold;
                    year = refreshYear + 1;
                }
                else
                {
                    year = refreshYear;
                }
            }
            else
            {
                // not a leap year
                if (rawValue > nonLeapThreshold)
                {
                    // events created after the march 1 refresh
                    rawValue -= nonLeapThreshold;                    
                    year = refreshYear + 1;
                }
                else
                {
                    year = refreshYear;
                }
            }

            // this is ugly, but works
            int month_index = 0;            
            // Whole months are subtracted until the remainder falls inside one; e.g. 44640 minutes
            // is exactly January, giving 1 Feb 00:00.
            int minutesInMonth = 1440 * System.DateTime.DaysInMonth(year, month_index + 1), totalMinutes = 0;
            while (totalMinutes + minutesInMonth <= rawValue)
            {
                month_index++;                
                totalMinutes += minutesInMonth;
                minutesInMonth = 1440 * System.DateTime.DaysInMonth(year, month_index + 1);
            }
            month = month_index + 1;                        
            rawValue -= totalMinutes;            
            day = (rawValue / 1440) + 1;            
            rawValue %= 1440;            
            hour = rawValue / 60;            
            minute = rawValue % 60;
            // The offset comes from the audit timezone at that wall-clock time, so daylight saving
            // gives the matching offset.
            var offset = AuditEventsTimezone.GetUtcOffset(new DateTime(year, month, day, hour, minute, 0, DateTimeKind.Unspecified));
            return new DateTimeOffset(year, month, day, hour, minute, 0, 0, offset);            
        }

        public override TimeZoneInfo AuditEventsTimezone
        {
            get { return TimeProvider.LocalTimeZone; }
        }                
    }
}
