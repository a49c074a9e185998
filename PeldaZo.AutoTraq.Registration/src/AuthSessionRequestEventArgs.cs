/*
 * Event data for an authentication session request, carrying a success flag, an optional exception
 * and the result string.
 */
using System;
using PeldaZo.AutoTraq.Registration;

namespace PeldaZo.AutoTraq.Registration
{
    internal class AuthSessionRequestEventArgs : EventArgs
    {
        /// <summary>
        /// Arguments come in the order success, exception, result; only this constructor assigns
        /// the privately settable properties.
        /// </summary>
        public AuthSessionRequestEventArgs(bool success, Exception exc, string authResult)
        {
            Success = success;
            AuthResult = authResult;
            Exception = exc;
        }
        public bool Success { get; private set; }
        public Exception Exception { get; private set; }
        public string AuthResult { get; private set; }
    }
}
