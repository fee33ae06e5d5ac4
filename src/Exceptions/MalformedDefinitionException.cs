/*
 * Exception type for a malformed definition; it carries only the standard message and inner
 * exception, with no extra state.
 */
using System;
using System.Runtime.Serialization;

namespace GARRETRA.BI.StoredProcessService.Exceptions
{
    [Serializable]
    public class MalformedDefinitionException : Exception
    {
        public MalformedDefinitionException()
            : base()
        {
        }

        public MalformedDefinitionException(string message)
            : base(message)
        {
        }

        public MalformedDefinitionException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        /// <summary>
        /// Deserialization constructor, so the exception can be rebuilt from serialized data. It
        /// has no fields of its own to restore.
        /// </summary>
        protected MalformedDefinitionException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
