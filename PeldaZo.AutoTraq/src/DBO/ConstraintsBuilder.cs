/*
 * Holds one fob's access constraints: an access count, days until expiry, start and stop times, a
 * mode, and a day-of-week byte. In that byte bits 0–6 are the DayOfWeek values (Sunday is bit 0)
 * and bit 7 (0x80) is set when the constraints are disabled. The IsEnabled and ValidDOW setters
 * keep the flag and bit 7 in step, and ToggleValid goes through ValidDOW so that sync still runs.
 * CompareTo returns only 0 or 1, so it serves as a field-by-field equality test, and Equals relies
 * on it.
 */
using System;

using PeldaZo.DBO.Fobs;
using PeldaZo.DBO;

namespace PeldaZo.AutoTraq.DBO
{
    internal class ConstraintsBuilder : IFobConstraints, IDBObject, IComparable
    {
        public ConstraintsBuilder()
        {
        }

        public int AccessesAllowed
        {
            get;
            set;
        }

        public IFobConstraintsMode ConstraintsMode
        {
            get;
            set;
        }

        public int DaysUntilExpiration
        {
            get;
            set;
        }

        private bool _isEnabled;
        public bool IsEnabled
        {
            get { return _isEnabled; }
            set 
            {
                // Writes when either the flag or bit 7 disagrees with the new value. On a new
                // instance _isEnabled is false but bit 7 is clear, so setting IsEnabled = false
                // still enters here and sets 0x80.
                if (_isEnabled != value || ((_validDOW & 0x80) == 0) != value)
                {
                    _isEnabled = value;
                    // Only bit 7 changes and the day bits stay as they are, e.g. 0x83 becomes 0x03
                    // when enabling.
                    if (_isEnabled)
                        this._validDOW &= 0x7F;
                    else
                        this._validDOW |= 0x80;
                } 
            }
        }

        private byte _validDOW;
        public byte ValidDOW
        { 
            get { return _validDOW; }
            set 
            {
                if (_validDOW != value)
                {
                    _validDOW = value; 
                    // The enabled flag is derived from bit 7 of the assigned mask, e.g. 0x85 gives
                    // disabled, with Sunday and Tuesday allowed.
                    _isEnabled = (value & 0x80) == 0; 
                }
            }
        }

        public bool  IsValid(DayOfWeek day)
        {
            // Shifts 1 by the DayOfWeek number, so Sunday (0) tests 0x01 and Saturday (6) tests
            // 0x40; bit 7 is never tested here.
            return ((this.ValidDOW & (1 << (int)day)) != 0);
        }

       public void ToggleValid(DayOfWeek day, bool isValid)
        {
            // Wednesday (3) gives target 0x08, and clearing masks with 0xF7. Bit 7 is left as it
            // was, so the ValidDOW setter recomputes the same enabled state.
            byte target = (byte)(1 << (int)day);

            if (isValid)
                this.ValidDOW |= target;
            else
                this.ValidDOW &= (byte)~target;
        }
        
        public int StartTime
        {
            get;
            set;
        }

        public int StopTime
        {
            get;
            set;
        }

        public bool IsComplete
        {
            get { return true; }
        }

        /// <summary>
        /// Always reads null, and assignments are discarded.
        /// </summary>
        public IComparable UniqueId
        {
            get { return null; }
            set { }
        }

        public void UpdateFrom(IDBObject dbobject)
        {
        }

        public override bool Equals(object obj)
        {
            // Any IComparable argument goes through CompareTo, so two distinct instances with
            // equal fields are Equal.
            if (obj is IComparable)
                return this.CompareTo(obj) == 0;
            else
                return base.Equals(obj);
        }

        public int CompareTo(object obj)
        {
            if (object.ReferenceEquals(this, obj))
                return 0;

            if (!(obj is IFobConstraints ))
                return 1;

            IFobConstraints dlConstr = obj as IFobConstraints ;

            // This instance's UniqueId is always null, so a non-null id on the other side is
            // compared against null by the other id's own CompareTo.
            if (((dlConstr.UniqueId == null) && (this.UniqueId != null)) ||
                ((dlConstr.UniqueId != null) && (dlConstr.UniqueId.CompareTo(this.UniqueId) != 0)))
                return 1;

            int modeAccessesAllowed = dlConstr.AccessesAllowed;
            if (modeAccessesAllowed.CompareTo(this.AccessesAllowed) != 0)
                return 1;

            int modeDaysUntilExpiration = dlConstr.DaysUntilExpiration;
            if (modeDaysUntilExpiration.CompareTo(this.DaysUntilExpiration) != 0)
                return 1;
            
            if (dlConstr.IsEnabled != this.IsEnabled)
                return 1;

            if (dlConstr.StartTime != this.StartTime)
                return 1;

            if (dlConstr.StopTime != this.StopTime)
                return 1;

            // These two checks return 1 when exactly one mode is null, so by the id comparison
            // below both modes are non-null.
            if ((dlConstr.ConstraintsMode == null) && (this.ConstraintsMode != null))
                return 1;

            if ((dlConstr.ConstraintsMode != null) && (this.ConstraintsMode == null))
                return 1;

            if ((dlConstr.ConstraintsMode != null) &&
                (dlConstr.ConstraintsMode.ConstraintsModeID.CompareTo(this.ConstraintsMode.ConstraintsModeID) != 0))
                return 1;
            
            // Compares only the seven day bits through IsValid; bit 7 was already covered by the
            // IsEnabled check.
            if (dlConstr.IsValid(DayOfWeek.Sunday) != this.IsValid(DayOfWeek.Sunday) ||
                dlConstr.IsValid(DayOfWeek.Monday) != this.IsValid(DayOfWeek.Monday) ||
                dlConstr.IsValid(DayOfWeek.Tuesday) != this.IsValid(DayOfWeek.Tuesday) ||
                dlConstr.IsValid(DayOfWeek.Wednesday) != this.IsValid(DayOfWeek.Wednesday) ||
                dlConstr.IsValid(DayOfWeek.Thursday)  != this.IsValid(DayOfWeek.Thursday) ||
                dlConstr.IsValid(DayOfWeek.Friday) != this.IsValid(DayOfWeek.Friday) ||
                dlConstr.IsValid(DayOfWeek.Saturday) != this.IsValid(DayOfWeek.Saturday))
                return 1;

            return 0;
        }

    }
}
