/*
 * Represents a fob settings template whose valid weekdays and enabled state share one byte: bits 0
 * to 6 flag days by DayOfWeek value, and bit 7 set means disabled. The ValidDOW and IsEnabled
 * setters each update the other side, so the byte and the cached flag stay in step whichever one
 * is written.
 */
using System;

using PeldaZo.DBO;
using PeldaZo.DBO.Fobs;

namespace PeldaZo.Fobs.DBO
{
    [System.Diagnostics.DebuggerDisplay("{Description} [{Disabled?\"Disabled\":\"Enabled\",nq]")]
    public class FobSettingsTemplate
    : DBObject, IFobSettingsTemplate
    {
        #region -- Non-Static Members --
        #region -- Member Variables --
        private byte _validDOW;
        #endregion
        #region -- Public Interface Members --
        /// <summary>
        /// Build a FobSettingsTemplate object.
        /// </summary>
        protected internal FobSettingsTemplate(IComparable templateid, string description, IFobConstraintsMode constraintsMode,
            int accesses, int startTime, int stopTime, int daysToExpiration, byte validDOW, FobSettingsTemplateFactory factory)
        : base(templateid)
        {
            if (factory == null)
                throw new ArgumentNullException("factory", "The factory must not be null");
            _factory = factory;
            this.Description = description;
            this.ConstraintsMode = constraintsMode;
            this.AccessesAllowed = accesses;
            this.StartTime = startTime;
            this.StopTime = stopTime;
            this.DaysUntilExpiration = daysToExpiration;
            // Assigned after the other fields; the setter derives IsEnabled from bit 7, and a mask
            // of 0 fails the change check and leaves the default of true in place.
            this.ValidDOW = validDOW;
        }
        #endregion
        #endregion
        #region -- IFobSettingsTemplate --
        /// <summary>
        /// Unboxes the stored id, so this works only when the unique id was supplied as an int, as
        /// the factory overloads do.
        /// </summary>
        public int TemplateID { get { return (int)base.UniqueId; } }

        public string Description { get; set; }

        private IFobConstraintsMode _constraintsMode;
        public IFobConstraintsMode ConstraintsMode { get
            {
                return _constraintsMode;
            }
            set
            {
                _constraintsMode = value;
            }
        }

        public int AccessesAllowed { get; set; }

        public int StartTime { get; set; }

        public int StopTime { get; set; }

        public int DaysUntilExpiration { get; set; }

        public byte ValidDOW {
            get
            {
                return _validDOW;
            }
            
            set
            {
                if (_validDOW != value)
                {
                    _validDOW = value;
                    // Bit 7 clear means enabled, so 0x22 gives true and 0xA2 gives false.
                    _isEnabled = ((value & 0x80) == 0);
                }
            }
        }

        public bool IsValid(DayOfWeek day)
        {
            // Monday is bit 1 (0x02), so a mask of 0x22 reports Monday valid and Tuesday not.
            return ((this.ValidDOW & (1 << ((int)day))) == 0) ? false : true;
        }

        public void ToggleValid(DayOfWeek day, bool isValid)
        {
            byte bit = (byte)(1 << ((int)day));
            // Setting ORs the bit in; clearing ANDs with its complement, e.g. Tuesday 0x04 gives
            // 0xFB. Both go through ValidDOW, where the enabled flag is recomputed and stays the
            // same because bit 7 is untouched.
            if (isValid)
                this.ValidDOW |= bit;
            else
                this.ValidDOW &= (byte)(0xFF ^ bit);
        }

        public bool IsEnabled {
            get
            {
                return _isEnabled;
            }

            set
            {
                if (_isEnabled != value)
                {
                    _isEnabled = value;
                    // Writes the field directly, so only bit 7 changes and the day bits stay as
                    // they were.
                    if (_isEnabled)
                        _validDOW &= 0x7F;
                    else
                        _validDOW |= 0x80;
                }
            }
        }

        public FobSettingsTemplateFactory GetFactory()
        {
            return _factory;
        }
        #endregion

        #region -- Overrides --
        /// <summary>
        /// A string representation of this instance.
        /// </summary>
        /// <returns>A string representation of this instance.</returns>
        public override string ToString()
        {
            return this.Description;
        }
        #endregion

        #region -- Private Members
        #region -- Member Variables --
        private FobSettingsTemplateFactory _factory;
        /// <summary>
        /// Starts true to agree with the default mask of 0, which has bit 7 clear.
        /// </summary>
        private bool _isEnabled = true;
        #endregion
        #endregion
    }
}
