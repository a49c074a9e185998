/*
 * Adapts the default audit-trail preprocessor so its creation hooks produce
 * CustomAuditEventPreProcessingInfo objects, each tagged with a sequence number. A new number is
 * obtained from MockLocalDB whenever an event has none, and a modified event keeps the number of
 * its original. The single shared instance also carries progress counters: PrepareForProcessing
 * sets the total and resets the position, and ProcessRawAuditTrails sets the position from the
 * sequence pointer before delegating to the base.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using PeldaZo.DBO.Fobs;
using PeldaZo.DBO.Audit;
using PeldaZo.DBO;

using PeldaZo.Cradle;
using PeldaZo.Cradle.AuditTrails;





namespace PeldaZo.AutoTraq.DBO
{
    internal class CustomAuditTrailEventPreProcessor : DefaultAuditTrailsPreProcessor
    {
        /// <summary>
        /// With a protected constructor and a static field, callers share Instance, so its counters
        /// are shared too.
        /// </summary>
        protected CustomAuditTrailEventPreProcessor() { }

        private static CustomAuditTrailEventPreProcessor _instance = new CustomAuditTrailEventPreProcessor();
        public static CustomAuditTrailEventPreProcessor Instance  
        {
            get { return _instance; }
        }

        public int EventCount { get; private set; }
        public int CurrentEventNumber { get; private set; }

        
        /// <summary>
        /// Call this before a batch so the total is known and the current position starts at zero.
        /// </summary>
        public void PrepareForProcessing(int totalCount)
        {
            EventCount = totalCount;

            CurrentEventNumber = 0;
        }


        protected override IAuditTrailPreProcessingInfo CreateEventPreProcessingInfo(bool isTopElement, IFobInfo uploadFob,
            byte[] rawTimestamp, AccessTimestampType timestampType, DateTimeOffset accessTime, AccessType accessType,
            Guid SessionID, DateTimeOffset uploadTime)
        {
            // Passing 0 makes MakePPI request a fresh sequence number.
            return this.MakePPI(isTopElement, uploadFob, rawTimestamp, timestampType, accessTime, accessType, SessionID, uploadTime, 0);
        }

        protected override IAuditTrailPreProcessingInfo GetModifiedEventPreProcessingInfo(IAuditTrailPreProcessingInfo
            originalPreProcessInfo, AccessTimestampType timestampType, DateTimeOffset accessTime, AccessType accessType)
        {
          
            // Expects the original to have come from this class; it is cast with as and its
            // members are read directly.
            CustomAuditEventPreProcessingInfo origPPInfo = originalPreProcessInfo as CustomAuditEventPreProcessingInfo;

            // Keeps the original sequence number and upload details, but takes the new timestamp
            // type, access time and type. WasConnected and UploadUserID are not copied and fall
            // back to the constructor defaults.
            var retVal = this.MakePPI(origPPInfo.IsTop, origPPInfo.UploadFob, origPPInfo.RawTimestamp, timestampType,
          accessTime, accessType, origPPInfo.SessionID, origPPInfo.UploadTime, origPPInfo.EventSequenceID);           

            return retVal;
        }

        private CustomAuditEventPreProcessingInfo MakePPI(bool isTopElement, IFobInfo uploadFob, byte[] rawTimestamp,
            AccessTimestampType timestampType, DateTimeOffset accessTime, AccessType accessType, Guid SessionID, DateTimeOffset uploadTime, int seqID)
        {
            // Zero means unnumbered, so the local DB notification supplies the next number, cast
            // to int.
            if (seqID == 0)
                seqID = (int)MockLocalDB.Instance.NotifyAuditTrailsPreprocessedEvent();

            // Uses the short constructor, so every info built here has WasConnected false and an
            // empty upload user.
            CustomAuditEventPreProcessingInfo retVal = new CustomAuditEventPreProcessingInfo(SessionID, uploadFob, uploadTime, 
                isTopElement, timestampType, rawTimestamp, accessTime, accessType)
            {
                EventSequenceID = seqID
            };

            return retVal;
        }
                

        protected override void OnPreProcessingError(Exception exc)
        {
            base.OnPreProcessingError(exc);
        }


        protected override IAuditEvent OnBeforeAddAuditTrail(IAuditEvent auditTrail)
        {           
            return base.OnBeforeAddAuditTrail(auditTrail);
        }

        public override IList<IAuditEvent> ProcessRawAuditTrails(ATSequencePointer pointer, byte[] rawAT, IFobInfo currentFobInfo,
         int lastRefreshYear, Guid sessionID)
        {
           
            // Sets the progress position from the pointer before base processing runs, so readers
            // see the batch's starting point.
            this.CurrentEventNumber = pointer.Value;            

            IList<IAuditEvent> retVal = base.ProcessRawAuditTrails(pointer, rawAT, currentFobInfo, lastRefreshYear, sessionID);
            
            return retVal;
        }
    }
}
