using System;
using System.Collections.Generic;

namespace PeldaZo.DBO.Users
{
    /// <summary>
    /// Represents a physical address of some sort
    /// </summary>
    public class BasicPhysicalAddress : IPhysicalAddress, IComparable
    {
        // Predefined formatted strings that these objects may use
        private string _multiLineWithLine2AndCountry;
        /// <summary>
        /// All eight strings are built once in the constructor; the properties have private
        /// setters, so they cannot go stale.
        /// </summary>
        private string _multiLineWithLine2;
        private string _multiLineWithCountry;
        private string _multiLineWithoutCountryAndLine2;
        private string _oneLineWithLine2AndCountry;
        private string _oneLineWithLine2;
        private string _oneLineWithCountry;
        private string _oneLineWithoutCountryAndLine2;

        /// <summary>
        /// Represents an invalid or non-existent physical address.
        /// Can be used to avoid nulls
        /// </summary>
        public static readonly IPhysicalAddress NONE =
            new BasicPhysicalAddress(String.Empty, null, null, null, null, null);

        /// <summary>
        /// Constructs a new IPhysicalAddress object with the specified values.
        /// </summary>
        /// <param name="street"></param>
        /// <param name="city"></param>
        /// <param name="state"></param>
        /// <param name="zipcode"></param>
        public BasicPhysicalAddress(string street, string city, string state, string zipcode)
            : this(street, null, city, state, zipcode, null)
        {
        }

        /// <summary>
        /// Constructs a new IPhysicalAddress object with the specified values.
        /// </summary>
        /// <param name="street"></param>
        /// <param name="city"></param>
        /// <param name="state"></param>
        /// <param name="zipcode"></param>
        /// <param name="country"></param>
        public BasicPhysicalAddress(string street, string city, string state, string zipcode, string country)
            : this(street, null, city, state, zipcode, country)
        {
        }

        /// <summary>
        /// Constructs a new IPhysicalAddress object with the specified values.
        /// </summary>
        /// <param name="street"></param>
        /// <param name="addressLine2"></param>
        /// <param name="city"></param>
        /// <param name="state"></param>
        /// <param name="zipcode"></param>
        /// <param name="country"></param>
        public BasicPhysicalAddress(string street, string addressLine2, string city, string state, string zipcode, string country)
        {
            // Fields must be assigned before the formatting calls below, which read these
            // properties.
            this.Street = street;
            this.AddressLine2 = addressLine2;
            this.City = city;
            this.State = state;
            this.ZipCode = zipcode;
            this.Country = country;

            // Cache the long forms for later access
            _multiLineWithLine2AndCountry = InternalFormatMultiLine(true, true);
            // Each flag pair maps to one cached string, so FormatMultiLine never formats at call
            // time.
            _multiLineWithLine2 = InternalFormatMultiLine(true, false);
            _multiLineWithCountry = InternalFormatMultiLine(false, true);
            _multiLineWithoutCountryAndLine2 = InternalFormatMultiLine(false, false);

            // Cache the one line as well
            _oneLineWithLine2AndCountry = InternalFormatOneLine(true, true);
            // The one-line forms are cached the same way, though FormatOneLine(bool, bool) still
            // formats on each call.
            _oneLineWithLine2 = InternalFormatOneLine(true, false);
            _oneLineWithCountry = InternalFormatOneLine(false, true);
            _oneLineWithoutCountryAndLine2 = InternalFormatOneLine(false, false);
        }

        /// <summary>
        /// The street portion of the physical address
        /// </summary>
        public string Street { get; private set; }

        /// <summary>
        /// The address line two portion of the physical address
        /// </summary>
        public string AddressLine2 { get; private set; }

        /// <summary>
        /// The city portion of the physical address
        /// </summary>
        public string City { get; private set; }

        /// <summary>
        /// The state portion of the physical address
        /// </summary>
        public string State { get; private set; }

        /// <summary>
        /// The zip code portion of the physical address
        /// </summary>
        public string ZipCode { get; private set; }

        /// <summary>
        /// The country portion of the physical address
        /// </summary>
        public string Country { get; private set; }

        #region IPhysicalAddress implementation

        /// <summary>
        /// Returns a single line representation of the physical address including Line2 and Country.
        /// </summary>
        /// <returns></returns>
        public string FormatOneLine()
        {
            // Defaults to with line2 and with country
            return _oneLineWithLine2AndCountry;
        }

        /// <summary>
        /// Returns a single line representation of the physical address.
        /// </summary>
        /// <param name="includeLine2"></param>
        /// <param name="includeCountry"></param>
        /// <returns></returns>
        public string FormatOneLine(bool includeLine2, bool includeCountry)
        {
            // Formats afresh rather than reading the cache; the result matches the cached string
            // for the same flags.
            return InternalFormatOneLine(includeLine2, includeCountry);
        }

        /// <summary>
        /// Returns a multi-line representation of the physical address excluding Line2 and Country.
        /// </summary>
        /// <returns></returns>
        public string FormatMultiLine()
        {
            // The parameterless form leaves out both Line2 and Country, unlike FormatOneLine(),
            // which includes both.
            return _multiLineWithoutCountryAndLine2;
        }

        /// <summary>
        /// Returns a multi-line representation of the physical address.
        /// </summary>
        /// <param name="includeLine2"></param>
        /// <param name="includeCountry"></param>
        /// <returns></returns>
        public string FormatMultiLine(bool includeLine2, bool includeCountry)
        {
            // Four cached strings cover the four flag combinations; no branch formats anything.
            if (includeCountry)
            {
                if (includeLine2)
                {
                    return _multiLineWithLine2AndCountry;
                }
                else
                {
                    return _multiLineWithCountry;
                }
            }
            else
            {
                if (includeLine2)
                {
                    return _multiLineWithLine2;
                }
                else
                {
                    return _multiLineWithoutCountryAndLine2;
                }
            }
        }

        /// <summary>
        /// Returns a single line representation of the physical address.
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            // Same text as FormatOneLine(), so equality, hashing and display all agree.
            return _oneLineWithLine2AndCountry;
        }

        #endregion

        /// <summary>
        /// Overrides the Equals(object obj) on object.
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public override bool Equals(object obj)
        {
            // Identical references are equal without formatting anything.
            if (object.ReferenceEquals(this, obj))
            {
                return true;
            }

            if (obj == null || !(obj is IPhysicalAddress))
            {
                return false;
            }

            // Two addresses are equal when their full one-line text matches exactly, case
            // included, so differently split fields giving the same text compare equal.
            return _oneLineWithLine2AndCountry.Equals(((IPhysicalAddress)obj).FormatOneLine());
        }

        /// <summary>
        /// Overrides the GetHashCode() on object.  Must be overridden when implementing IComparable
        /// or Equals.
        /// </summary>
        /// <returns></returns>
        public override int GetHashCode()
        {
            // Hashes the same string Equals compares, keeping equal objects on equal hashes.
            return _oneLineWithLine2AndCountry.GetHashCode();
        }

        /// <summary>
        /// Implementation of IComparable interface.
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public int CompareTo(object obj)
        {
            // Null and non-address objects both sort before this address.
            if (!(obj is IPhysicalAddress))
            {
                return 1; // IF it's not null, it needs to be greater
            }

            IPhysicalAddress other = (IPhysicalAddress)obj;
            // Ordering ignores case while Equals does not, so addresses that differ only in case
            // sort as 0 but are not Equal.
            return String.Compare(_oneLineWithLine2AndCountry, other.FormatOneLine(true, true), StringComparison.CurrentCultureIgnoreCase);
        }

        // Format one-line with options
        private string InternalFormatOneLine(bool withLine2, bool withCountry)
        {
            // Null parts are treated like empty ones; for example street "1 Main", line2 "Apt 2",
            // city "Town", state "ST", zip "12345" gives "1 Main, Apt 2, Town, ST 12345".
            string street = this.Street;

            // Add the second line to the street if it exists
            if (withLine2 && !String.IsNullOrEmpty(this.AddressLine2))
            {
                if (!String.IsNullOrEmpty(street))
                {
                    street = String.Format("{0}, {1}", street, AddressLine2);
                }
                else
                {
                    street = AddressLine2;
                }
            }

            // Create the last line with city, state, and zip
            string stz = String.Format("{0} {1}", State, ZipCode).Trim();
            // State and zip are only joined to a non-empty city; with no city the state and zip
            // text is dropped entirely.
            string cityLine = City;
            if (!String.IsNullOrEmpty(cityLine) && !String.IsNullOrEmpty(stz))
                cityLine = String.Format("{0}, {1}", cityLine, stz);

            // Add the country line if it exists
            if (withCountry && !String.IsNullOrEmpty(this.Country))
            {
                if (!String.IsNullOrEmpty(cityLine))
                {
                    cityLine = String.Format("{0}, {1}", cityLine, this.Country);
                }
                else
                {
                    cityLine = this.Country;
                }
            }

            // Put the street and city lines together
            if (!String.IsNullOrEmpty(street))
            {
                // The street section exists
                if (!String.IsNullOrEmpty(cityLine))
                    street = String.Format("{0}, {1}", street, cityLine);
            }
            else
            {
                street = cityLine;
            }

            // Never returns null, so NONE formats as an empty string.
            return street ?? "";
        }

        // Format multiline with options
        private string InternalFormatMultiLine(bool withLine2, bool withCountry)
        {
            // Same layout as the one-line form but joins with CRLF, e.g. "1 Main\r\nApt 2\r\nTown,
            // ST 12345".
            string street = this.Street;

            // Add the second line to the street if it exists
            if (withLine2 && !String.IsNullOrEmpty(this.AddressLine2))
            {
                if (!String.IsNullOrEmpty(street))
                {
                    street = String.Format("{0}\r\n{1}", street, AddressLine2);
                }
                else
                {
                    street = AddressLine2;
                }
            }

            // Create the last line with city, state, and zip
            string stz = String.Format("{0} {1}", State, ZipCode).Trim();
            string cityLine = City;
            if (!String.IsNullOrEmpty(cityLine) && !String.IsNullOrEmpty(stz))
                cityLine = String.Format("{0}, {1}", cityLine, stz);

            // Add the country line if it exists
            if (withCountry && !String.IsNullOrEmpty(this.Country))
            {
                if (!String.IsNullOrEmpty(cityLine))
                {
                    cityLine = String.Format("{0}\r\n{1}", cityLine, this.Country);
                }
                else
                {
                    cityLine = this.Country;
                }
            }

            // Put the street and city lines together
            if (!String.IsNullOrEmpty(street))
            {
                // The street section exists
                if (!String.IsNullOrEmpty(cityLine))
                    street = String.Format("{0}\r\n{1}", street, cityLine);
            }
            else
            {
                street = cityLine;
            }

            // An address with every part empty yields an empty string rather than null.
            return street ?? "";
        }
    }

    /// <summary>
    /// Represents a set of privileges that may be applied to an entity
    /// </summary>
    public class Privilege
    {
        // A dictionary holding to the unique privileges
        private static Dictionary<string, Privilege> _singleValuePrivileges = new Dictionary<string, Privilege>();

        // A non-null invalid privilege
        public static readonly Privilege NONE = RegisterPrivilege(String.Empty, String.Empty);

        // The description of this privilege.
        private string _description = String.Empty;

        // A Privilege represents the result of a combination of privileges.
        private class MultiPrivilege : Privilege
        {
            // String representation values
            private string _textRepresentaion;
            /// <summary>
            /// Both cached strings are computed on first use; the set is never changed after an Add
            /// or Remove returns, since those build new instances.
            /// </summary>
            private string _cachedDescription;
            /// <summary>
            /// Keyed by each single privilege's code as given at registration, not the lowercased
            /// registry key.
            /// </summary>
            private Dictionary<string, Privilege> _privileges = new Dictionary<string, Privilege>();

            public MultiPrivilege()
            {
            }

            // Gets the 'FirstPrivilege' if there is any
            public Privilege FirstPrivilege
            {
                // Dictionary order is not defined, so with more than one entry any member may come
                // back; callers use this only when there is exactly one.
                get
                {
                    if (_privileges.Count > 0)
                    {
                        foreach (var priv in _privileges.Values)
                            return priv;
                    }
                    return Privilege.NONE;
                }
            }

            // Used internally by Privilege
            internal IEnumerable<Privilege> EnumeratePrivileges()
            {
                // Exposes the live values; callers must not rely on any order.
                return _privileges.Values;
            }

            /// <summary>
            /// Gets the description of the overall privileges.
            /// </summary>
            public override string Description
            {
                get
                {
                    if (_cachedDescription == null)
                    {
                        if (_privileges.Count > 0)
                        {
                            // Keys are sorted so the description is stable whatever order
                            // privileges were added in.
                            List<String> allKeys = new List<String>(_privileges.Keys);
                            allKeys.Sort();
                            string current = _privileges[allKeys[0]].Description;
                            for (int i = 1; i < allKeys.Count; i++)
                                current = current + ", " + _privileges[allKeys[i]].Description;

                            _cachedDescription = current;

                        }
                        else
                            _cachedDescription = String.Empty;
                    }

                    return _cachedDescription;
                }
            }

            // Combines the Privileges (such as 'true | retain')
            public MultiPrivilege Add(Privilege privilege)
            {
                // Returns this unchanged when nothing new is added, so callers may receive the
                // same instance back.
                MultiPrivilege result = this;

                if (privilege is MultiPrivilege)
                {
                    // Check if all of this multi-priv's is in the parameter's multi-priv
                    bool noChange = true;

                    // Make the smaller one the key
                    MultiPrivilege smaller = this;
                    MultiPrivilege larger = (MultiPrivilege)privilege;
                    // Whichever set has fewer entries is copied first; if the larger adds nothing,
                    // the smaller one already holds everything and is returned.
                    if (this._privileges.Count < larger._privileges.Count)
                    {
                        // switch
                        smaller = larger;
                        larger = this;
                    }

                    result = new MultiPrivilege();
                    foreach (var entry in smaller._privileges)
                        result._privileges.Add(entry.Key, entry.Value);

                    foreach (var entry in larger._privileges)
                        if (!result._privileges.ContainsKey(entry.Key))
                        {
                            noChange = false;
                            result._privileges.Add(entry.Key, entry.Value);
                        }

                    if (noChange)
                        return smaller;

                    return result;
                }
                else
                {
                    bool alreadyExists;

                    // A single privilege already present leaves this instance unchanged.
                    if (!this._privileges.ContainsKey(privilege.ToString()))
                    {
                        result = new MultiPrivilege();
                        alreadyExists = false;

                        foreach (var entry in this._privileges)
                        {
                            result._privileges.Add(entry.Key, entry.Value);
                            if (entry.Key == privilege.ToString())
                                alreadyExists = true;
                        }

                        if (!alreadyExists)
                            result._privileges.Add(privilege.ToString(), privilege);
                    }

                    return result;
                }
            }

            // Retunrs this - the privilege, or NONE
            public Privilege Remove(Privilege privilege)
            {
                // A multi-privilege argument removes every shared key; if none are shared this
                // instance is returned.
                MultiPrivilege result = this;
                if (privilege is MultiPrivilege)
                {
                    bool strictSubset = true;
                    MultiPrivilege other = (MultiPrivilege)privilege;

                    result = new MultiPrivilege();
                    foreach (var entry in this._privileges)
                    {
                        if (!other._privileges.ContainsKey(entry.Key))
                            result._privileges.Add(entry.Key, entry.Value);
                        else
                            strictSubset = false;
                    }

                    // Ignore this result, because only the first one would survive
                    if (strictSubset)
                        return this;

                    if (result._privileges.Count == 0)
                        return Privilege.NONE;

                    return result;
                }
                else
                {
                    // Removing a single privilege that is absent also returns this instance; an
                    // empty result becomes NONE.
                    if (!Object.ReferenceEquals(privilege, Privilege.NONE))
                    {
                        string key = privilege.ToString();
                        if (this._privileges.ContainsKey(key))
                        {
                            result = new MultiPrivilege();
                            foreach (var entry in this._privileges)
                                if (entry.Key != key && !Object.ReferenceEquals(entry.Value, Privilege.NONE))
                                    result._privileges.Add(entry.Key, entry.Value);
                        }
                    }

                    if (result == null || result._privileges.Count == 0)
                        return Privilege.NONE;

                    return result;
                }
            }

            // Returns a retain of privileges.
            public Privilege Retain(Privilege privilege)
            {
                // Intersection: shared keys only, collapsing to a single privilege or NONE when
                // one or zero remain.
                MultiPrivilege result = null;
                if (privilege is MultiPrivilege)
                {
                    // Shrink this
                    var bigOne = this;
                    var smallOne = (MultiPrivilege)privilege;

                    if (this._privileges.Count < smallOne._privileges.Count)
                    {
                        var temp = bigOne;
                        bigOne = smallOne;
                        smallOne = temp;
                    }

                    // Stays the same only when both sets have equal size and every key matches, in
                    // which case the larger is returned as is.
                    bool stayTheSame = (bigOne._privileges.Count == smallOne._privileges.Count);

                    result = new MultiPrivilege();
                    foreach (var entry in smallOne._privileges)
                    {
                        if (bigOne._privileges.ContainsKey(entry.Key))
                            result._privileges.Add(entry.Key, entry.Value);
                        else
                            stayTheSame = false;
                    }

                    if (stayTheSame)
                        return bigOne;

                    if (result._privileges.Count == 1)
                        return result.FirstPrivilege;
                    else if (result._privileges.Count > 1)
                        return result;
                    else
                        return Privilege.NONE;
                }
                else
                {
                    // A single privilege survives only if this set holds its code.
                    if (Object.ReferenceEquals(privilege, Privilege.NONE))
                        return Privilege.NONE;

                    if (!this._privileges.ContainsKey(privilege.ToString()))
                        return Privilege.NONE;

                    return privilege;
                }
            }

            // Is used to check for equality
            public override bool Equals(object obj)
            {
                // Two multi-privileges are equal when they hold the same codes regardless of
                // order.
                if (obj is MultiPrivilege)
                {
                    // Check if all of this multi-priv's is in the parameter's multi-priv
                    MultiPrivilege multiPriv = (MultiPrivilege)obj;
                    if (this._privileges.Count == multiPriv._privileges.Count)
                    {
                        foreach (var entry in this._privileges)
                            if (!multiPriv._privileges.ContainsKey(entry.Key))
                                return false;

                        return true;
                    }
                    else
                    {
                        return false;
                    }

                }
                else if (this._privileges.Count == 1)
                {
                    // A one-entry set equals the single privilege it holds.
                    return FirstPrivilege.Equals(obj);
                }

                return false;
            }

            // Gets the hash code.
            public override int GetHashCode()
            {
                // XOR makes the hash independent of order, so equal sets hash alike.
                int hashCode = 0;
                foreach (var entry in this._privileges.Values)
                    hashCode ^= entry.GetHashCode();

                return hashCode;
            }

            // Returns a string representation of this privilege
            public override string ToString()
            {
                // Sorted keys joined by " | " give the same text Parse splits on, e.g. "a | b".
                if (_textRepresentaion == null)
                {
                    String text = "";
                    if (_privileges.Count > 0)
                    {
                        List<String> allKeys = new List<String>(_privileges.Keys);
                        allKeys.Sort();
                        text = allKeys[0];
                        for (int i = 1; i < allKeys.Count; i++)
                            text = text + " | " + allKeys[i];
                    }
                    _textRepresentaion = text;
                }

                return _textRepresentaion;
            }
        }

        /// <summary>
        /// Only RegisterPrivilege and MultiPrivilege create instances, keeping singles unique per
        /// key.
        /// </summary>
        private Privilege() { }

        private string PrivilegeCode { get; set; }

        public virtual string Description
        {
            get
            {
                return _description;
            }
        }

        public override bool Equals(object obj)
        {
            // Defers to the multi-privilege so a one-entry set and its member compare equal both
            // ways.
            if (obj is MultiPrivilege)
                return obj.Equals(this);

            else if (obj is Privilege)
                return Object.ReferenceEquals(this, obj);

            else
                return Object.ReferenceEquals(this, Privilege.NONE);
        }

        public override int GetHashCode()
        {
            return PrivilegeCode.GetHashCode();
        }

        public override string ToString()
        {
            return PrivilegeCode;
        }

        // The operator for combining privileges, transforms the privileges to the multi-privilege if needed
        public static Privilege Combine(Privilege first, Privilege second)
        {
            // Check the null case
            if (Object.ReferenceEquals(second, null) || Object.ReferenceEquals(second, Privilege.NONE))
                return first;
            // NONE and null are identities: combining with either returns the other argument.
            if (Object.ReferenceEquals(first, null) || Object.ReferenceEquals(first, Privilege.NONE))
                return second;

            Privilege result = null;

            // True and retain is "true", retain && false = false, retain && retain = retain
            if (first is MultiPrivilege)
            {
                result = ((MultiPrivilege)first).Add(second);
            }
            else if (second is MultiPrivilege)
            {
                result = ((MultiPrivilege)second).Add(first);
            }
            else
            {
                // Two singles start a fresh set; the same single twice gives a one-entry set.
                result = new MultiPrivilege().Add(first).Add(second);
            }

            return result;
        }

        // The operator for resultiing privileges, transforms the privileges to the multi-privilege if needed
        public static Privilege Retain(Privilege first, Privilege second)
        {
            // Check the null case
            if (Object.ReferenceEquals(second, null) || Object.ReferenceEquals(second, Privilege.NONE))
                return Privilege.NONE;
            // Intersection with NONE or null is always NONE.
            if (Object.ReferenceEquals(first, null) || Object.ReferenceEquals(first, Privilege.NONE))
                return Privilege.NONE;

            Privilege result = Privilege.NONE;

            // True and retain is "true", retain && false = false, retain && retain = retain
            if (first is MultiPrivilege)
            {
                result = ((MultiPrivilege)first).Retain(second);
            }
            else if (second is MultiPrivilege)
            {
                result = ((MultiPrivilege)second).Retain(first);
            }
            else if (Object.ReferenceEquals(first, second))
            {
                // Distinct singles share nothing, so the result stays NONE.
                result = first;
            }

            return result;
        }

        // The operator for removing a privilege, transforms the privileges to the multi-privilege if needed
        public static Privilege Remove(Privilege fromWhich, Privilege what)
        {
            // Nothing to remove from an empty or null set.
            if (Object.ReferenceEquals(fromWhich, null) || Object.ReferenceEquals(fromWhich, Privilege.NONE))
                return fromWhich;

            if (ReferenceEquals(what, null) || Object.ReferenceEquals(what, Privilege.NONE))
                return fromWhich;

            if (fromWhich is MultiPrivilege)
            {
                // True and retain is "true", retain && false = false, retain && retain = retain
                return ((MultiPrivilege)fromWhich).Remove(what);
            }
            else if (what is MultiPrivilege)
            {
                // There are multiple possibilities, it doesn't remove any because all that means is checking if
                // fromWhich is in the MultiPrivilege
                return Object.ReferenceEquals(Retain(fromWhich, what), Privilege.NONE) ? fromWhich : Privilege.NONE;
            }
            else if (Object.ReferenceEquals(fromWhich, what))
            {
                return Privilege.NONE;
            }

            return fromWhich;
        }

        /// <summary>
        /// | and + are the same operation.
        /// </summary>
        public static Privilege operator | (Privilege first, Privilege second)
        {
            return Combine(first, second);
        }

        public static Privilege operator & (Privilege first, Privilege second)
        {
            return Retain(first, second);
        }

        public static Privilege operator - (Privilege first, Privilege second)
        {
            return Remove(first, second);
        }

        public static Privilege operator + (Privilege first, Privilege second)
        {
            return Combine(first, second);
        }

        public static bool operator == (Privilege first, Privilege second)
        {
            // Compares by Equals so a one-entry set equals its single member; null equals only
            // null.
            return (ReferenceEquals(first, null) ? ReferenceEquals(first, second) : first.Equals(second));
        }

        public static bool operator != (Privilege first, Privilege second)
        {
            return (ReferenceEquals(first, null) ? !ReferenceEquals(first, second) : !first.Equals(second));
        }

        /// <summary>
        /// Registers (adds) new unique privileges.
        /// </summary>
        /// <param name="privilege"></param>
        /// <returns></returns>
        public static Privilege RegisterPrivilege(string privilege, string description)
        {
            // Keys are case- and space-insensitive; a second registration returns the first object
            // and ignores the new description.
            string key = privilege.ToLower().Trim();
            if (_singleValuePrivileges.ContainsKey(key))
                return _singleValuePrivileges[key];

            Privilege newPriv = new Privilege();
            // The code keeps the caller's casing, so ToString may differ from the lookup key.
            newPriv.PrivilegeCode = privilege;
            newPriv._description = description;

            _singleValuePrivileges.Add(key, newPriv);

            return newPriv;
        }

        /// <summary>
        /// Enumerates through all privileges
        /// </summary>
        public static IEnumerable<Privilege> All
        {
            // Includes NONE, which is registered under the empty key.
            get { return _singleValuePrivileges.Values; }
        }

        /// <summary>
        /// Gets an enumerator that can be used to enumerate the privileges this object contains. If this
        /// object was created from a combined set of other privilege objects, calling this method will 
        /// enumerate the individual privilege objects. For example if apple was a Privilege object and bear
        /// was a different one, apple | bear would define a combined privilege object that would be converted
        /// into an IEnumerable of apple first and then bear. If this object is actually only a single Privilege
        /// object, the enumerator will only iterate once.
        /// </summary>
        /// <param name="privilege"></param>
        /// <returns></returns>
        public static IEnumerable<Privilege> Enumerate(Privilege privilege)
        {
            if (privilege is MultiPrivilege)
                return ((MultiPrivilege)privilege).EnumeratePrivileges();

            // A single privilege, including NONE, enumerates as one item.
            return new Privilege[]{privilege};
        }

        /// <summary>
        /// Parses privilege(s) from a simple string.  Multiple privileges are separated by a pipe
        /// (' | ') character.
        /// </summary>
        public static Privilege Parse(string privileges)
        {
            Privilege priv = NONE;

            // Input is lowercased and trimmed to match registry keys; unknown names are skipped
            // silently, so "a | zzz" parses as just "a".
            privileges = privileges.Trim().ToLower();
            if (privileges.Contains("|"))
            {
                foreach (var priviledge in privileges.Split('|'))
                {
                    string p = priviledge.Trim();
                    if (_singleValuePrivileges.ContainsKey(p))
                        priv = Combine(priv, _singleValuePrivileges[p]);
                }
            }
            else
            {
                if (_singleValuePrivileges.ContainsKey(privileges))
                    priv = _singleValuePrivileges[privileges];
            }

            return priv;
        }
    }

    // Creates and updates users
    public abstract class UserFactory : IDBOFactory
    {
        protected UserFactory() { }

        public abstract IUser CreateUser(IComparable userID);

        public abstract IUser CreateUser(IComparable userID, string firstName, string lastName, IPhysicalAddress address);

        public abstract IUser CreateUser(IComparable userID, string firstName, string lastName, IPhysicalAddress address, string email, string phone);

        public abstract IUser UpdateUser(IUser user, string firstName, string lastName, IPhysicalAddress address, string email, string phone);

        public abstract IUser UpdateUserPrivileges(IUser user, Privilege newPrivileges);
    }
}
