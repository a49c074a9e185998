/*
 * Immutable set of four user timestamps: creation, last update, last privilege update and last
 * seen. Each Change method builds a new instance from the given one, replaces one timestamp and
 * copies the other three unchanged. Equality compares all four, but the hash uses only the
 * last-update instant and ToString shows only creation and last-update times.
 */
using System;

namespace PeldaZo.AutoTraq.DBO
{
    public class UserTimingInfo
    {
        public UserTimingInfo(DateTimeOffset timeCreated, DateTimeOffset timeUpdated , DateTimeOffset timeUpdatedPrivileges, DateTimeOffset timeLastSeen)
        {
            this.TimeCreated = timeCreated;
            this.TimeUpdated = timeUpdated;
            this.TimeUpdatedPrivileges = timeUpdatedPrivileges;
            this.TimeLastSeen = timeLastSeen;
        }

        public DateTimeOffset TimeCreated { get; private set; }
        public DateTimeOffset TimeUpdated { get; private set; }
        public DateTimeOffset TimeUpdatedPrivileges { get; private set; }
        public DateTimeOffset TimeLastSeen { get; private set; }

        /// <summary>
        /// Leaves TimeUpdatedPrivileges and TimeLastSeen as they are; a null uti throws
        /// NullReferenceException.
        /// </summary>
        public static UserTimingInfo ChangeLastUpdated(UserTimingInfo uti, DateTimeOffset newTimeLastUpdated)
        {
            return new UserTimingInfo(uti.TimeCreated,newTimeLastUpdated,uti.TimeUpdatedPrivileges,uti.TimeLastSeen);
        }
        /// <summary>
        /// TimeUpdated is not touched, so the result keeps uti's hash but is unequal to uti
        /// whenever the privilege time differs.
        /// </summary>
        public static UserTimingInfo ChangeLastPrivilegesUpdated(UserTimingInfo uti, DateTimeOffset newTimeLastPrivilegesUpdated)
        {
            return new UserTimingInfo(uti.TimeCreated, uti.TimeUpdated, newTimeLastPrivilegesUpdated, uti.TimeLastSeen);
        }
        /// <summary>
        /// Recording a sighting leaves TimeUpdated alone, so it does not count as an update of the
        /// record.
        /// </summary>
        public static UserTimingInfo ChangeLastSeen(UserTimingInfo uti, DateTimeOffset newTimeLastSeen)
        {
            return new UserTimingInfo(uti.TimeCreated, uti.TimeUpdated, uti.TimeUpdatedPrivileges, newTimeLastSeen);
        }

        public override int GetHashCode()
        {
            // Hashes the UTC instant, matching DateTimeOffset equality, so equal instances always
            // share a hash.
            return this.TimeUpdated.UtcDateTime.GetHashCode();
        }
        public override bool Equals(object obj)
        {
            if (obj == null)
                return false;
            // Cheap rejection; it cannot tell apart instances that differ only in creation,
            // privilege or last-seen times.
            if (obj.GetHashCode() != this.GetHashCode())
                return false;
            if (!(obj is UserTimingInfo))
                return false;
            
            return ((UserTimingInfo)obj).TimeCreated == this.TimeCreated &&
                   ((UserTimingInfo)obj).TimeUpdated == this.TimeUpdated && 
                   ((UserTimingInfo)obj).TimeUpdatedPrivileges == this.TimeUpdatedPrivileges &&
                   ((UserTimingInfo)obj).TimeLastSeen == this.TimeLastSeen;
        }
        public override String ToString()
        {
            // Privilege and last-seen times are left out, so two unequal instances can print the
            // same text.
            return String.Format("Created: {0}, Last Updated: {1}", this.TimeCreated, this.TimeUpdated);
        }
    }
}
