/*
 * Application-level exception carrying a message and optional inner exception; the serialization
 * constructor rebuilds instances from serialized data, and the parameterless constructor is
 * reachable only from subclasses.
 */
using System;
using System.Runtime.Serialization;

namespace GalneLor.Common
{
    /// <summary>
    /// basic exception class
    /// </summary>
    public class DOWException : ApplicationException
    {
        public DOWException(string msg)
            : base(msg)
        {
        }

        public DOWException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        protected DOWException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }

        protected DOWException()
            : base()
        {
        }
    }
}
