/*
 * Holds a user's stored password-hash parameters (iteration count, mode and salt) and whether a
 * password change is required. The salt is copied on the way in and on the way out, so no caller
 * can alter the stored bytes.
 */
namespace PeldaZo.AutoTraq.DBO
{
    /// <summary>
    /// These are the authentication options as stored in the database
    /// </summary>
    public class AuthOptions : IAuthOptions
    {
        private byte[] _passwordHashSalt;

        public AuthOptions(string username, int hashIterations, string hashMode, byte[] salt, bool pwdChangeRequired)
        {
            Username = username;
            PasswordHashIterations = hashIterations;
            PasswordHashMode = hashMode;
            // The salt must not be null, since Clone on a null array throws
            // NullReferenceException.
            _passwordHashSalt = (byte[])salt.Clone();
            PasswordChangeRequired = pwdChangeRequired;
        }

        public string Username
        {
            get;
            private set;
        }

        public int PasswordHashIterations
        {
            get;
            private set;
        }

        public string PasswordHashMode
        {
            get;
            private set;
        }

        public byte[] PasswordHashSalt
        {
            get
            {
                // Each read returns a fresh copy, so changing the returned array leaves later
                // reads unchanged.
                return (byte[])_passwordHashSalt.Clone();
            }
        }

        public bool PasswordChangeRequired
        {
            get;
            private set;
        }
    }
}
