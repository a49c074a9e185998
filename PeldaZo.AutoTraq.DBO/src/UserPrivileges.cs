namespace PeldaZo.AutoTraq.DBO
{
    using PeldaZo.DBO.Users;

    /// <summary>
    /// Static class that is intended to contain the set of privileges that a user can have assigned to them.
    /// It is assumed that these privileges will be used within the UI backend of the application and checked
    /// against the current user to determine if certain UI actions can be enacted or not.
    /// There is one overall Privilege.UnivesalRole combined role that can be built that will have all privileges assigned
    /// to it.  Without this role the SyncDatabase.IAuthenticationUserHandler will cause all authentications to fail
    /// with a negative results.
    /// </summary>
    public static class UserPrivileges
    {
        /// <summary>CanAddFobs</summary>
        public static Privilege CanAddFobs;

        /// <summary>CanModifyFobs</summary>
        public static Privilege CanModifyFobs;

        /// <summary>CanModifyAllFobs</summary>
        public static Privilege CanModifyAllFobs;

        /// <summary>CanDeleteFobs</summary>
        public static Privilege CanDeleteFobs;

        /// <summary>CanModifyLocks</summary>
        public static Privilege CanModifyLocks;

        /// <summary>CanDeleteLocks</summary>
        public static Privilege CanDeleteLocks;

        /// <summary>CanAddUsers</summary>
        public static Privilege CanAddUsers;

        /// <summary>CanModifyUsers</summary>
        public static Privilege CanModifyUsers;

        /// <summary>CanDeleteUsers</summary>
        public static Privilege CanDeleteUsers;

        /// <summary>
        ///  Static Constructor
        /// </summary>
        static UserPrivileges()
        {
            // !!! IT IS VERY CRITICALLY IMPORTANT THAT THESE BE ASSIGNED IN THIS WAY AT THIS TIME DUE TO INTERDEPENDANCIES IN THE UNDERLYING
            // SYSTEM SHORT CUTS WERE TAKEN !!!!


            CanAddFobs = Privilege.RegisterPrivilege( "CanAddFobs", "Can Add Fobs" );

            // Each name is registered with Privilege at type initialisation, in this order, and
            // the order must be kept as the comment above requires.
            CanModifyFobs = Privilege.RegisterPrivilege( "CanModifyFobs", "Can Modify Fobs" );

            CanModifyAllFobs = Privilege.RegisterPrivilege( "CanModifyAllFobs", "Can Modify All Fobs (Any Category)" );

            CanDeleteFobs = Privilege.RegisterPrivilege( "CanDeleteFobs", "Can Delete Fobs" );

            CanModifyLocks = Privilege.RegisterPrivilege( "CanModifyLocks", "Can Modify Locks" );

            CanDeleteLocks = Privilege.RegisterPrivilege( "CanDeleteLocks", "Can Delete Locks" );

            CanAddUsers = Privilege.RegisterPrivilege( "CanAddUsers", "Can Add Users" );

            CanModifyUsers = Privilege.RegisterPrivilege( "CanModifyUsers", "Can Modify Users" );

            // Init does nothing itself; calling it makes sure this constructor has run so these
            // fields are not null.
            CanDeleteUsers = Privilege.RegisterPrivilege( "CanDeleteUsers", "Can Delete Users" );
        }

        /// <summary>
        /// public method that is intended to try to force teh static constructor
        /// to fire when somehow .Net does not actually force it to fire
        /// itself.  This method by itself doesn't do a thing.
        /// </summary>
        public static void Init()
        {
        }
    }
}
