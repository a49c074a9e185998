/*
 * Immutable pair of creation and last-update timestamps; a new last-update time gives a new
 * instance rather than a change in place. Equality compares both timestamps, while the hash uses
 * only the last-update instant.
 */
namespace PeldaZo.AutoTraq.DBO
{
    using System;

    public class SimpleTimingInfo
    {
        public SimpleTimingInfo(DateTimeOffset timeCreated, DateTimeOffset timeUpdated)
        {
            this.TimeCreated = timeCreated;
            this.TimeUpdated = timeUpdated;
        }

        public DateTimeOffset TimeCreated { get; private set; }
        public DateTimeOffset TimeUpdated { get; private set; }

        /// <summary>
        /// Keeps ti's TimeCreated; a null ti throws NullReferenceException.
        /// </summary>
        public static SimpleTimingInfo ChangeLastUpdated(SimpleTimingInfo ti, DateTimeOffset newTimeLastUpdated)
        {
            return new SimpleTimingInfo(ti.TimeCreated,newTimeLastUpdated);
        }

        public override int GetHashCode()
        {
            // DateTimeOffset equality compares UTC instants, so hashing the UTC value keeps
            // instances that are equal but have different offsets on the same hash.
            return this.TimeUpdated.UtcDateTime.GetHashCode();
        }
        public override bool Equals(object obj)
        {
            if (obj == null)
                return false;
            // Early exit only: since the hash covers TimeUpdated alone, instances that differ only
            // in TimeCreated pass this check and are rejected below.
            if (obj.GetHashCode() != this.GetHashCode())
                return false;
            if (!(obj is SimpleTimingInfo))
                return false;
            return ((SimpleTimingInfo) obj).TimeCreated == this.TimeCreated &&
                   ((SimpleTimingInfo) obj).TimeUpdated == this.TimeUpdated;
        }
        public override String ToString()
        {
            return String.Format("Created: {0}, Last Updated: {1}", this.TimeCreated, this.TimeUpdated);
        }
    }
}
