using System;
using System.Runtime.Serialization;
using System.Resources;

namespace MELNERA.API
{
    /// <summary>
    /// Represents an error that is thrown whenever some problem occurs when calling an API.
    /// </summary>
    [Serializable()]
    public class APIResultException : SystemException, ISerializable
    {
        /// <summary>
        /// Initializes a new instance with serialized object data and streaming context.
        /// </summary>
        protected APIResultException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        { }

        /// <summary>
        /// Initializes a new instance with localized error message, localized message resource name, and inner exception.
        /// </summary>
        public APIResultException(Type resourceSource, string resourceName, Exception innerException)
            : base((new ResourceManager(resourceSource)).GetString(resourceName), innerException)
        { }

        /// <summary>
        /// Initializes a new instance with localized error message and localized message resource name.
        /// </summary>
        public APIResultException(Type resourceSource, string resourceName)
            : base((new ResourceManager(resourceSource)).GetString(resourceName))
        { }

        /// <summary>
        /// Initializes a new instance with error message and inner exception.
        /// </summary>
        public APIResultException(string message, Exception innerException)
            : base(message, innerException)
        { }

        /// <summary>
        /// Initializes a new instance with error message, failed action name and inner exception.
        /// </summary>
        public APIResultException(string message, string task, Exception innerException)
            : base(message, innerException)
        {
            // Task names the failed action, such as "API.Init" or "Mail.SendMessage", and is left
            // null by the constructors that take no task argument.
            Task = task;
        }

        /// <summary>
        /// Initializes a new instance with error message.
        /// </summary>
        public APIResultException(string message)
            : base(message)
        { }

        /// <summary>
        /// Initializes a new instance with error message and failed action name.
        /// </summary>
        public APIResultException(string message, string task)
            : base(message)
        {
            // Same as the constructor with an inner exception: Task stays null unless it is passed
            // here.
            Task = task;
        }

        /// <summary>
        /// Initializes a new instance.
        /// </summary>
        public APIResultException() : base() { }

        /// <summary>
        /// Gets or sets name of the action that failed.
        /// </summary>
        public string Task { get; set; }
    }
}
