/*
 * Represents named pieces of fob information, and sets of them, as immutable values. Single parts
 * are interned by name in a static registry, so single parts compare by reference; NONE has the
 * empty name and acts as the empty set. Combining, intersecting or subtracting through the static
 * methods or the |, +, & and - operators yields a single part, NONE, or a private name-keyed set.
 * Operands are never modified: each result is either a new set or an existing instance that
 * already matches.
 */
using System;
using System.Collections.Generic;

namespace PeldaZo.Cradle
{
    public class FobInfoParts
    {
        #region Private Member Variables

        /// <summary>
        /// Registry of single parts keyed by name; it is declared before the static part fields, so
        /// it is already initialized when their RegisterPart initializers run.
        /// </summary>
        private static SortedList<string, FobInfoParts> _singleValueParts = new SortedList<string, FobInfoParts>();

        #endregion

        #region Public Static Members

        /// <summary>
        /// NONE has the empty name, so it sorts first in the registry and in All.
        /// </summary>
        public static readonly FobInfoParts NONE = RegisterPart(string.Empty);

        public static readonly FobInfoParts KeyCode = RegisterPart(@"KeyCode");

        public static readonly FobInfoParts MasterID = RegisterPart(@"MasterID");

        public static readonly FobInfoParts Constraints = RegisterPart(@"Constraints");

        public static readonly FobInfoParts Version = RegisterPart(@"Version");

        public static readonly FobInfoParts RefreshYear = RegisterPart(@"RefreshYear");

        public static readonly FobInfoParts ATCount = RegisterPart(@"ATCount");

        public static readonly FobInfoParts LowBatteryIndicator = RegisterPart(@"LowBatteryIndicator");

        public static readonly FobInfoParts ATEvents = RegisterPart(@"ATEvents");

        public static readonly FobInfoParts PartialATEvents = RegisterPart(@"PartialATEvents");

        #endregion

        #region Private Constructor

        /// <summary>
        /// Private so instances come only from RegisterPart or the nested set class, which keeps
        /// single parts one per name.
        /// </summary>
        private FobInfoParts()
        {
        }

        #endregion

        #region Private Properties

        private string Part { get; set; }

        #endregion

        #region Public Methods

        /// <summary>
        /// Runs only for single parts, since the set class overrides it. A set argument is handed
        /// to the set's Equals, which is false for a single part; another single part is equal only
        /// if it is the same instance; anything else, null included, is equal only when this is
        /// NONE.
        /// </summary>
        public override bool Equals(Object obj)
        {
            if (obj is MultiFobInfoParts)
                return obj.Equals(this);
            else
                if (obj is FobInfoParts)
                    return Object.ReferenceEquals(this, obj);
                else
                    return Object.ReferenceEquals(this, FobInfoParts.NONE);
        }

        /// <summary>
        /// Hashing the name agrees with reference equality because each name has one instance.
        /// </summary>
        public override int GetHashCode()
        {
            return this.Part.GetHashCode();
        }

        public override string ToString()
        {
            return this.Part;
        }

        #endregion

        #region Public Static Operators

        /// <summary>
        /// Null or NONE on either side returns the other operand unchanged. Two single parts give a
        /// new set: KeyCode | MasterID prints "KeyCode | MasterID", while KeyCode | KeyCode gives a
        /// one-element set, which is not equal to KeyCode itself.
        /// </summary>
        public static FobInfoParts Combine(FobInfoParts first, FobInfoParts second)
        {
            if ((object.ReferenceEquals(second, null)) || (object.ReferenceEquals(second, NONE)))
                return first;
            else
                if ((object.ReferenceEquals(first, null)) || (object.ReferenceEquals(first, NONE)))
                    return second;

            FobInfoParts rt = null;
            if (first is MultiFobInfoParts)
                rt = ((MultiFobInfoParts)first).Add(second);
            else if (second is MultiFobInfoParts)
                rt = ((MultiFobInfoParts)second).Add(first);
            else
            {
                rt = (new MultiFobInfoParts()).Add(first).Add(second);
            }

            return rt;
        }

        public static FobInfoParts Retain(FobInfoParts first, FobInfoParts second)
        {
            // NONE on either side gives NONE; after that, a null operand makes the method return
            // the other operand.
            if ((object.ReferenceEquals(first, NONE)) || (object.ReferenceEquals(second, NONE)))
                return NONE;
            if ((object.ReferenceEquals(second, null)) || (object.ReferenceEquals(second, NONE)))
                return first;
            else
                if ((object.ReferenceEquals(first, null)) || (object.ReferenceEquals(first, NONE)))
                    return second;

            // Two different single parts share nothing, so rt stays NONE; the same part twice
            // returns that part.
            FobInfoParts rt = NONE;
            if (first is MultiFobInfoParts)
                rt = ((MultiFobInfoParts)first).Retain(second);
            else if (second is MultiFobInfoParts)
                rt = ((MultiFobInfoParts)second).Retain(first);
            else if (object.ReferenceEquals(first, second))
                rt = first;

            return rt;
        }

        /// <summary>
        /// A single part minus a set is NONE when the set contains that part, and the part itself
        /// otherwise; a single minus a single is NONE only for the same instance. Null or NONE on
        /// either side returns fromWhich.
        /// </summary>
        public static FobInfoParts Remove(FobInfoParts fromWhich, FobInfoParts what)
        {
            if ((object.ReferenceEquals(fromWhich, null)) || (object.ReferenceEquals(fromWhich, NONE)))
                return fromWhich;
            else
                if ((what == null) || (object.ReferenceEquals(what, NONE)))
                    return fromWhich;

            if (fromWhich is MultiFobInfoParts)
                return ((MultiFobInfoParts)fromWhich).Remove(what);
            else
                if (what is MultiFobInfoParts)
                    if (object.ReferenceEquals(Retain(fromWhich, what), NONE))
                        return fromWhich;
                    else
                        return FobInfoParts.NONE;
                else
                    if (object.ReferenceEquals(fromWhich, what))
                        return FobInfoParts.NONE;

            return fromWhich;
        }

        #endregion

        #region Private Member Classes

        /// <summary>
        /// Set of parts keyed by name. Instances are filled only while Add, Remove or Retain build
        /// them and are not changed once returned, which lets ToString cache its text.
        /// </summary>
        private class MultiFobInfoParts : FobInfoParts
        {
            #region Private Member Variables

            private SortedList<string, FobInfoParts> _parts = new SortedList<string, FobInfoParts>();

            private string _textRepresentaion;

            private object synchObject = new object();

            #endregion

            #region Public Methods

            public MultiFobInfoParts()
            {
            }

            /// <summary>
            /// For a single part, returns this when the name is already present, and otherwise a
            /// fresh copy with the part added.
            /// </summary>
            public MultiFobInfoParts Add(FobInfoParts part)
            {
                MultiFobInfoParts rt = this;

                // For a set argument, copies the larger set and adds the smaller set's missing
                // names. When nothing was added, flag stays true and the larger operand itself is
                // returned: {KeyCode, MasterID, Version}.Add({KeyCode, Version}) returns the
                // three-part instance.
                if (part is MultiFobInfoParts)
                {
                    bool flag = true;

                    MultiFobInfoParts larger = this;
                    MultiFobInfoParts smaller = part as MultiFobInfoParts;

                    // Swaps so that "larger" is the set with more parts.
                    if (_parts.Count < smaller._parts.Count)
                    {
                        larger = smaller;
                        smaller = this;
                    }

                    rt = new MultiFobInfoParts();
                    foreach (KeyValuePair<String, FobInfoParts> kvp in larger._parts)
                    {
                        rt._parts.Add(kvp.Key, kvp.Value);
                    }
                    foreach (KeyValuePair<String, FobInfoParts> kvp in smaller._parts)
                    {
                        if (!rt._parts.ContainsKey(kvp.Key))
                        {
                            flag = false;
                            rt._parts.Add(kvp.Key, kvp.Value);
                        }
                    }

                    return (flag == true ? larger : rt);
                }
                else
                    if (!_parts.ContainsKey(part.ToString()))
                    {
                        rt = new MultiFobInfoParts();

                        bool added = false;
                        foreach (KeyValuePair<String, FobInfoParts> kvp in _parts)
                        {
                            rt._parts.Add(kvp.Key, kvp.Value);
                            if (kvp.Key == part.ToString())
                                added = true;
                        }

                        if (!added)
                            rt._parts.Add(part.ToString(), part);
                    }

                return rt;
            }

            /// <summary>
            /// Removes by name and returns this instance when nothing matches. An empty result
            /// becomes NONE, so callers never receive an empty set. Example: {KeyCode, MasterID}
            /// minus MasterID gives a one-element set holding KeyCode, not KeyCode itself.
            /// </summary>
            public FobInfoParts Remove(FobInfoParts part)
            {
                MultiFobInfoParts rt = this;
                if (part is MultiFobInfoParts)
                {
                    bool flag = true;
                    MultiFobInfoParts smaller = part as MultiFobInfoParts;

                    rt = new MultiFobInfoParts();
                    foreach (KeyValuePair<String, FobInfoParts> kvp in _parts)
                    {
                        if (!smaller._parts.ContainsKey(kvp.Key))
                            rt._parts.Add(kvp.Key, kvp.Value);
                        else
                            flag = false;
                    }

                    if (flag == true) rt = this;
                }
                else
                    if (!object.ReferenceEquals(part, FobInfoParts.NONE))
                    {
                        String tpart = part.ToString();
                        if (_parts.ContainsKey(tpart))
                        {
                            rt = new MultiFobInfoParts();
                            foreach (KeyValuePair<String, FobInfoParts> kvp in _parts)
                            {
                                if ((kvp.Key != tpart) && (!object.ReferenceEquals(kvp.Value, FobInfoParts.NONE)))
                                    rt._parts.Add(kvp.Key, kvp.Value);
                            }
                        }
                    }

                if ((rt == null) || (rt._parts.Count == 0))
                    return FobInfoParts.NONE;

                return rt;
            }

            /// <summary>
            /// Intersects by name. For two sets, flag starts true only when the sizes match and
            /// stays true only if every name is shared, so equal sets return an existing operand;
            /// otherwise the common names form a new set, or NONE if there are none. A single part
            /// is returned as itself when present, else NONE.
            /// </summary>
            public FobInfoParts Retain(FobInfoParts part)
            {
                MultiFobInfoParts rt = null;

                if (part is MultiFobInfoParts)
                {
                    MultiFobInfoParts larger = this;
                    MultiFobInfoParts smaller = part as MultiFobInfoParts;

                    if (_parts.Count < smaller._parts.Count)
                    {
                        larger = smaller;
                        smaller = this;
                    }

                    bool flag = (larger._parts.Count == smaller._parts.Count);
                    rt = new MultiFobInfoParts();
                    foreach (KeyValuePair<string, FobInfoParts> kvp in smaller._parts)
                    {
                        if (larger._parts.ContainsKey(kvp.Key))
                            rt._parts.Add(kvp.Key, kvp.Value);
                        else
                            flag = false;
                    }
                     
                    return (flag == true ? larger : (rt._parts.Count == 0 ? FobInfoParts.NONE : rt));
                }
                else
                    if (object.ReferenceEquals(part, FobInfoParts.NONE))
                        return FobInfoParts.NONE;
                    else
                        if (!_parts.ContainsKey(part.ToString()))
                            return FobInfoParts.NONE;
                        else
                            return part;
            }

            /// <summary>
            /// Equal when both are sets with the same names; member instances are not compared, and
            /// a single part never equals a set, even a one-element set holding it.
            /// </summary>
            public override bool Equals(Object obj)
            {
                MultiFobInfoParts other;

                if (obj is MultiFobInfoParts)
                {
                    other = obj as MultiFobInfoParts;
                    if (this._parts.Count == other._parts.Count)
                    {
                        foreach (KeyValuePair<string, FobInfoParts> kvp in this._parts)
                        {
                            if (!other._parts.ContainsKey(kvp.Key))
                                return false;

                        }
                        
                        return true;
                    }
                }
                
                return false;
            }

            /// <summary>
            /// XOR of the member hashes ignores order and matches for sets with the same names, in
            /// line with Equals.
            /// </summary>
            public override int GetHashCode()
            {
                int hashcode = 0;

                foreach (FobInfoParts p in _parts.Values)
                {
                    hashcode ^= p.GetHashCode();
                }

                return hashcode;
            }

            /// <summary>
            /// Joins the names in sorted order with " | " once and caches the result; the Length
            /// &gt; 3 check trims the trailing separator, and an empty set yields the empty string.
            /// </summary>
            public override string ToString()
            {
                if (_textRepresentaion == null)
                {
                    string text = "";

                    foreach (string part in _parts.Keys)
                    {
                        text += part + " | ";
                    }
                    if (text.Length > 3)
                        text = text.Substring(0, text.Length - 3);

                    _textRepresentaion = text;
                }

                return _textRepresentaion;
            }

            #endregion
        }

        #endregion

        #region Public Static Properties

        /// <summary>
        /// Lists only registered single parts, sorted by name and including NONE; sets never appear
        /// here.
        /// </summary>
        public static IEnumerable<FobInfoParts> All { get { return _singleValueParts.Values; } }
        
        #endregion

        #region Public Static Functions

        /// <summary>
        /// Returns the existing instance for a name that is already registered, so two calls with
        /// the same name yield the same object.
        /// </summary>
        public static FobInfoParts RegisterPart(string part)
        {
            if (_singleValueParts.ContainsKey(part))
                return _singleValueParts[part];

            FobInfoParts p = new FobInfoParts();
            p.Part = part;
            _singleValueParts.Add(part, p);

            return p;
        }
        #endregion

        /// <summary>
        /// | and + are the same operation; both call Combine.
        /// </summary>
        public static FobInfoParts operator |(FobInfoParts first, FobInfoParts second)
        {
            return Combine(first, second);
        }

        public static FobInfoParts operator &(FobInfoParts first, FobInfoParts second)
        {
            return Retain(first, second);
        }

        public static FobInfoParts operator -(FobInfoParts first, FobInfoParts second)
        {
            return Remove(first, second);
        }

        public static FobInfoParts operator +(FobInfoParts first, FobInfoParts second)
        {
            return Combine(first, second);
        }

        /// <summary>
        /// A null left side equals only null; otherwise the left side's Equals decides, so NONE ==
        /// null is true while null == NONE is false.
        /// </summary>
        public static bool operator ==(FobInfoParts first, FobInfoParts second)
        {
            if (object.ReferenceEquals(first, null))
                return object.ReferenceEquals(second, null);
            return first.Equals(second);
        }

        public static bool operator !=(FobInfoParts first, FobInfoParts second)
        {
            return !(first == second);
        }
    }
}
