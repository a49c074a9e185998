namespace PeldaZo.AutoTraq.DBO
{
    using System;
    using System.Collections.Generic;
    using PeldaZo.DBO.Users;

    /// <summary>
    /// Class that is intended to be used for "Type" Based identification of different user types.
    /// It should be noted that this class cannot be initialized, but rather several static instances have been
    /// built up for all known user types (at the time of this writing).  Each User can have a UserType assigned
    /// to them.  UserType itshelf does NOT do any permissions authentication, and it is expected to be codified
    /// at a higher level instead of directly in the backend Model, e.g. UserPermissions etc.  This is a very poor
    /// class that should probably be re-architected to be added only when needed to the core of the system.
    /// </summary>
    public sealed class UserType : IComparable<UserType>, IComparable       
    {
        /// <summary>A dictionary that has an instance of a UserType for each known instance</summary>
        /// <remarks>If making changes to this logic for some reason, these types MUST be made editable
        /// or at least show up in "queryable" way.</remarks>
        private static Dictionary<string, UserType> types = new Dictionary<string, UserType>();

        /// <summary>Very basic field that will be directly related to the asic user.</summary>
        public static readonly UserType Operator = new UserType( "Operator", "Operator" );

        /// <summary>Core readonly engine for the core library.</summary>
        public static readonly UserType Supervisor = new UserType( "Supervisor", "Supervisor" );

        /// <summary>Core readonly engine for the core library.</summary>
        public static readonly UserType LocalAdmin = new UserType( "LocalAdmin", "Local Administrator" );

        /// <summary>Core readonly engine for the core library.</summary>
        public static readonly UserType GlobalAdmin = new UserType( "GlobalAdmin", "Global Administrator" );

        /// <summary>
        /// Simple private constructor for the core class, and the fixed cores of known user types.
        /// </summary>
        private UserType( string typeId, string typeName )
        {
            // The static instances must be declared after the types dictionary, because static
            // fields initialise in text order and the constructor adds to it.
            this.TypeID = typeId;
            this.TypeName = typeName;

            // Keys are lower-cased, so ids that differ only in case count as duplicates and throw
            // here.
            if ( types.ContainsKey( typeId.ToLower() ) )
            {
                throw new InvalidOperationException( "Attempted to add a user type that already exists" );
            }

            // Every instance registers itself; since the constructor is private, only the four
            // static types ever exist.
            types.Add( typeId.ToLower(), this );
        }

        /// <summary>The user id that is used to uniquely identify each type of UserType within the created realm.</summary>
        public string TypeID { get; private set; }

        /// <summary>The displayable name for this user type</summary>
        public string TypeName { get; private set; }

        /// <summary>Overridden Equals operator</summary>
        /// <param name="obj">The object that is cconsidered to eqaul this object</param>        
        public override bool Equals( object obj )
        {
            if ( Object.ReferenceEquals( this, obj ) )
            {
                return true;
            }

            if ( Object.ReferenceEquals( obj, null ) )
            {
                return false;
            }

            if ( obj is UserType )
            {
                // Equality ignores case, matching the lower-cased keys in the registry.
                return (String.Compare( this.TypeID, ( (UserType)obj ).TypeID, true ) == 0);
            }
            return false;
        }

        /// <summary>Compares the comparability of this object instance with a second object.</summary>
        /// <param name="other">the second object</param>
        /// <returns>a standard comparitor return value</returns>
        public int CompareTo( UserType other )
        {
            if ( Object.ReferenceEquals( other, null ) )
            {
                // Null sorts before every instance.
                return 1;
            }

            return String.Compare( this.TypeID, other.TypeID, true );
        }

        /// <summary>Compares the comparability of this object instance with a second object.</summary>
        /// <param name="obj">the second object</param>
        /// <returns>a standard comparitor return value</returns>
        int IComparable.CompareTo( object obj )
        {
            if ( obj is UserType )
            {
                return String.Compare( this.TypeID, ( (UserType)obj ).TypeID, true );
            }

            // Any object that is not a UserType, null included, sorts before this one.
            return 1;
        }

        /// <summary>Returns the hashcode this object shoudl have.</summary>        
        public override int GetHashCode()
        {
            // The hash is case-sensitive while Equals is not, so ids differing only in case would
            // break the hash contract; today's registry allows no such pair.
            return this.TypeID.GetHashCode();
        }

        /// <summary>Tries to build up a server side message string if possible of the underlying UserType data item</summary>        
        public override string ToString()
        {
            return this.TypeID;
        }

        /// <summary>
        /// Enumerates a collection of registered usee types
        /// </summary>
        public static IEnumerable<UserType> EnumerateTypes() { return types.Values; }

        /// <summary>
        /// Parses a text string intothe correct global user type
        /// </summary>
        /// <param name="typeid">a unique text string</param>
        /// <returns>hopefulyl a corresponding user type</returns>
        public static UserType ParseFrom( string typeid )
        {
            // A null id throws here, and an unknown id returns null, so callers must check the
            // result.
            string lookup = typeid.ToLower();
            if ( types.ContainsKey( lookup ) )
            {
                return types[lookup];
            }

            return null;
        }
    }
}
