using System;

namespace PeldaZo.AutoTraq.Registration
{
    /// <summary>
    /// Outcome of one Uplink request ("HELO", "HSHK", "STARTREG", "GETCUSTTYPES", "FINISHREG") and its parsed result.
    /// </summary>
    internal class RequestCompleteEventArgs : EventArgs
    {
        public RequestCompleteEventArgs(string request, bool success, Exception exc, object result)
        {
            Request = request;
            Success = success;
            Exception = exc;
            Result = result;
        }
        public string Request { get; private set; }
        public bool Success { get; private set; }
        public Exception Exception { get; private set; }
        public object Result { get; private set; }
    }
}
