/*
 * Holds a placeholder user that carries only an identifier and a name. Constructors set the
 * write-once identifier and either copy the two name parts or split one full name. Address,
 * contact, privilege and completeness members return fixed null or false values.
 */
#region Using Directives

using System;
using System.Linq;

using PeldaZo.DBO;
using PeldaZo.DBO.Users;

#endregion

namespace PeldaZo.AutoTraq.DBO.HelperTypes
{
    // A stub of what a person _might_ be able to do
    internal class UserStub : IUser
    {
        /// <see cref="UniqueId"/>
        private IComparable _uniqueId = null;

        /// <summary>
        /// True if the user isn't complete yet, or serial data reports
        /// that it currently hasn't been filled yet.
        /// 
        /// Default: True
        /// </summary>
        private bool _isStub = true;

        internal UserStub(IComparable userID)
        {
            UniqueId = userID;
        }

        internal UserStub(IComparable userID, string firstName,
            string lastName)
        {
            UniqueId = userID;
            FirstName = firstName;
            LastName = lastName;
        }

        internal UserStub(IComparable userID, string fullName)
        {
            UniqueId = userID;

            // A null, empty or whitespace-only name gives empty strings for both parts rather than
            // null.
            if (String.IsNullOrWhiteSpace(fullName))
            {
                FirstName = String.Empty;
                LastName = String.Empty;
            }
            else
            {
                // Example: " Mary Ann Smith " trims to "Mary Ann Smith"; the last word "Smith"
                // becomes LastName and the rest, "Mary Ann", becomes FirstName.
                string[] parts = fullName.Trim().Split(' ');

                if (parts.Length > 1)
                {
                    LastName = parts[parts.Length - 1];
                    FirstName = String.Join(" ", parts, 0, parts.Length - 1);
                }
                else
                {
                    // A single word becomes FirstName only, so LastName stays null.
                    FirstName = parts[0];
                }
            }
        }

        public IPhysicalAddress Address
        {
            get { return null; }
        }

        public string FirstName
        {
            get;
            private set;
        }

        public string LastName
        {
            get;
            private set;
        }

        public string GetFullName()
        {
            // String concatenation treats a null part as empty, so a one-word name "Cher" yields
            // "Cher " with a trailing space.
            return FirstName + " " + LastName;
        }

        public string GetPrimaryEmailAddress()
        {
            return null;
        }

        public string GetPrimaryFaxNumber()
        {
            return null;
        }

        public string GetPrimaryPhoneNumber()
        {
            return null;
        }

        public Privilege Privileges
        {
            get { return null; }
        }

        public IComparable UserID
        {
            // Returns the same value as UniqueId.
            get { return UniqueId; }
        }

        /// <summary>
        /// Always returns false from a stub
        /// </summary>
        public bool IsComplete
        {
            get { return false; }
        }

        public IComparable UniqueId
        {
            get { return _uniqueId; }
            set
            {
                // The identifier can be assigned only while unset; any later assignment, even of
                // the same value, throws. Assigning null leaves it unset, so it can still be
                // assigned again.
                if (_uniqueId == null)
                    _uniqueId = value;
                else
                    throw new System.InvalidOperationException();
            }
        }

        public void UpdateFrom(IDBObject dbobject)
        {
            // Only an IUser that is not another UserStub passes; a null argument fails the type
            // test and reaches the else branch.
            if (dbobject is IUser && !(dbobject is UserStub))
            {
                _isStub = false;
                throw new System.NotImplementedException();
            }
            else
            {
                throw new System.InvalidOperationException();
            }
        }

        public int CompareTo(object obj)
        {
            throw new System.NotImplementedException();
        }
    }
}
