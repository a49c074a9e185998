using System;
using System.Linq;

namespace PeldaZo.Cradle
{
    /// <summary>
    /// This is a very basic console implementation for the cradle logger
    /// </summary>
    public class ConsoleLogger : ICradleLogger
    {
        #region Singleton
        /// <summary>
        /// Created eagerly; the private constructor keeps this the only instance.
        /// </summary>
        static readonly ConsoleLogger _instance = new ConsoleLogger();
        /// <summary>
        /// Returns the singleton instance of the console logger
        /// </summary>
        public static ConsoleLogger Instance { get { return _instance; } }

        /// <summary>
        /// private constructor, users are expected to use the singleton instance
        /// </summary>
        private ConsoleLogger()
        {
        }
        #endregion Singleton

        /// <summary>
        /// Logs a cradle message to the console
        /// </summary>
        /// <param name="cradleid">the cradle id</param>
        /// <param name="comPort">The com port that this cradle is connected to</param>
        /// <param name="state">The current state of the cradle</param>
        /// <param name="category">The message category</param>
        /// <param name="level">The message level</param>
        /// <param name="formattedMessage">The actual message we are logging</param>
        public void LogCradleMessage(Guid cradleid, string comPort, CradleState state, string category, LogLevel level, string formattedMessage)
        {
            // The level is accepted but not written; every message prints whatever its level.
            Console.WriteLine("Cradle.{0} [{1}/{2}]\t:: {3}:\t{4}", comPort, cradleid, state, category, formattedMessage);
        }

        /// <summary>
        /// Logs a session message to the console
        /// </summary>
        /// <param name="cradleid">the cradle id</param>
        /// <param name="comPort">The com port that this cradle is connected to</param>
        /// <param name="sessionid">The session id that this message is bieng logged from</param>
        /// <param name="category">The message category</param>
        /// <param name="level">The message level</param>
        /// <param name="formattedMessage">The logged message</param>
        public void LogSessionMessage(Guid cradleid, string comPort, Guid sessionid, string category, LogLevel level, string formattedMessage)
        {
            // Same layout as cradle messages, with the session id where the cradle state would be.
            Console.WriteLine("Cradle.{0} [{1}/{2}]\t:: {3}:\t{4}", comPort, cradleid, sessionid, category, formattedMessage);
        }
    }
}
