using System;
using System.Text;
using System.Runtime.Serialization;
using System.Resources;
using System.Diagnostics.CodeAnalysis;

namespace MELNERA.API.Runtime
{
    /// <summary>
    /// Exception raised when the bug tracker reports an error for a submitted bug report.
    /// </summary>
    [Serializable]
    public class BugReportSubmitException : SystemException, ISerializable
    {

        /// <summary>Protected constructor – required by ISerializable interface.</summary>
        protected BugReportSubmitException(SerializationInfo info, StreamingContext context) : base(info, context) { }

        /// <summary>The simplest BugReportSubmitException constructor.</summary>
        /// <param name="resourceSource">Type corresponding to the ResourceManager assembly catalog containing resources</param>
        /// <param name="resourceName">Name of the resource that holds our string.</param>
        /// <param name="innerException">The original Exception that caused this BugReportSubmitException to be thrown.</param>
        public BugReportSubmitException(Type resourceSource, string resourceName,Exception innerException) : base(new ResourceManager(resourceSource).GetString(resourceName), innerException) { }

        /// <summary>A simple BugReportSubmitException constructor.</summary>
        /// <param name="resourceSource">Type corresponding to the ResourceManager assembly catalog containing resources</param>
        /// <param name="resourceName">Name of the resource that holds our string.</param>
        public BugReportSubmitException(Type resourceSource, string resourceName) : base(new ResourceManager(resourceSource).GetString(resourceName)) { }

        /// <summary>A BugReportSubmitException constructor which we include for the sake of completeness.</summary>
        /// <param name="message">The exception message.</param>
        /// <param name="innerException">The original Exception that caused this BugReportSubmitException to be thrown.</param>
        public BugReportSubmitException(string message,Exception innerException) : base(message, innerException) { }

        /// <summary>A BugReportSubmitException constructor which we include for the sake of completeness.</summary>
        /// <param name="message">The exception message.</param>
        public BugReportSubmitException(string message) : base(message) { }

        /// <summary>A BugReportSubmitException constructor which we include for the sake of completeness.</summary>
        public BugReportSubmitException() : base() { }
    }
}
