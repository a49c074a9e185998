/*
 * Exposes a username with its password-hash iteration count, mode and salt, and a forced-change
 * flag.
 */
namespace PeldaZo.AutoTraq.DBO
{
    public interface IAuthOptions
    {
        string Username { get; }
        int PasswordHashIterations { get; }
        string PasswordHashMode { get; }
        byte[] PasswordHashSalt { get; }
        bool PasswordChangeRequired { get; }
    }
}
