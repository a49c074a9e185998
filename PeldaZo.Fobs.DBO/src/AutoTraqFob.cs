using System;

using PeldaZo.DBO.Factories;
using PeldaZo.DBO.Fobs;
using PeldaZo.DBO.Time;

namespace PeldaZo.Fobs.DBO
{
    /// <summary>
    /// An AutoTraq fob with what it reported when last docked. Unknown numbers are -1 and
    /// unknown times DateTimeOffset.MinValue.
    /// </summary>
    public class AutoTraqFob
    : FOBInfo, IAutoTraqFob
    {
        #region -- Public Interface --
        protected internal AutoTraqFob(IDistributor distributor, IFobType fobType, int keyCode, int keyIndex, FobFactory factory)
        : base(distributor, fobType, keyCode, keyIndex, factory)
        {
            this.FirmwareVersion = -1;
            this.LowBatteryCount = -1;
            this.LastCommunicationTime = DateTimeOffset.MinValue;
            this.LastUploadedConstraintsTime = DateTimeOffset.MinValue;
            this.ExpirationTime = DateTimeOffset.MinValue;
        }

        protected internal AutoTraqFob(IDistributor distributor, IFobType fobType, int keyCode, int keyIndex, IAutoTraqFobProperties atProperties, FobFactory factory)
        : base(distributor, fobType, keyCode, keyIndex, factory)
        {
            this.ExpirationTime = DateTimeOffset.MinValue;
            // Not through the virtual update: a subclass is not constructed yet.
            CopyProperties(atProperties);
        }

        public DateTimeOffset ExpirationTime { get; private set; }

        /// <summary>
        /// Past the reported expiration, by the registered time provider's clock. A fob with no
        /// known expiration is not expired.
        /// </summary>
        public bool IsExpired
        {
            get { return this.ExpirationTime != DateTimeOffset.MinValue && GetUTCNow() > this.ExpirationTime; }
        }

        /// <summary>
        /// The fob's own clock: UTC now plus the offset of the fob's clock.
        /// </summary>
        public DateTimeOffset FobTime
        {
            get { return GetUTCNow() + this.FobTimeClockOffset; }
        }

        public IFobConstraints ReportedContraints { get; private set; }

        public int FirmwareVersion { get; protected set; }

        public int LowBatteryCount { get; protected set; }

        public TimeSpan FobTimeClockOffset { get; protected set; }

        public DateTimeOffset LastCommunicationTime { get; protected set; }

        public DateTimeOffset LastUploadedConstraintsTime { get; protected set; }

        public TimeSpan FobTimezoneOffset { get; protected set; }
        #endregion

        #region -- Protected Members --
        /// <summary>
        /// Takes the uploaded properties; true when any of them changed.
        /// </summary>
        protected virtual bool UpdateFobProperties(IAutoTraqFobProperties atProperties)
        {
            bool changed = this.FirmwareVersion != atProperties.FirmwareVersion
                || this.LowBatteryCount != atProperties.LowBatteryCount
                || this.FobTimeClockOffset != atProperties.FobTimeClockOffset
                || this.LastCommunicationTime != atProperties.LastCommunicationTime
                || this.LastUploadedConstraintsTime != atProperties.LastUploadedConstraintsTime
                || this.FobTimezoneOffset != atProperties.FobTimezoneOffset;
            CopyProperties(atProperties);
            return changed;
        }

        /// <summary>
        /// Takes the reported constraints (may be null) and expiration; true when either changed.
        /// </summary>
        protected virtual bool UpdateReportedConstraints(IFobConstraints reportedConstraints, DateTimeOffset reportedExpirationTime)
        {
            bool changed = !ReferenceEquals(this.ReportedContraints, reportedConstraints) || this.ExpirationTime != reportedExpirationTime;
            this.ReportedContraints = reportedConstraints;
            this.ExpirationTime = reportedExpirationTime;
            return changed;
        }
        #endregion

        #region -- Internal Members --
        // The factory's way in to the protected updates.
        internal bool ApplyFobProperties(IAutoTraqFobProperties atProperties)
        {
            return UpdateFobProperties(atProperties);
        }

        internal bool ApplyReportedConstraints(IFobConstraints reportedConstraints, DateTimeOffset reportedExpirationTime)
        {
            return UpdateReportedConstraints(reportedConstraints, reportedExpirationTime);
        }

        private void CopyProperties(IAutoTraqFobProperties atProperties)
        {
            this.FirmwareVersion = atProperties.FirmwareVersion;
            this.LowBatteryCount = atProperties.LowBatteryCount;
            this.FobTimeClockOffset = atProperties.FobTimeClockOffset;
            this.LastCommunicationTime = atProperties.LastCommunicationTime;
            this.LastUploadedConstraintsTime = atProperties.LastUploadedConstraintsTime;
            this.FobTimezoneOffset = atProperties.FobTimezoneOffset;
        }

        private static DateTimeOffset GetUTCNow()
        {
            TimeProvider timeProvider = Repository.GetFactory(typeof(TimeProvider)) as TimeProvider;
            return timeProvider != null ? timeProvider.GetUTCTime() : DateTimeOffset.UtcNow;
        }
        #endregion
    }
}
