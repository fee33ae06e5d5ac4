/*
 * Exception type for a stored process that cannot be found; it carries only the standard message
 * and inner exception.
 */
using System;
using System.Runtime.Serialization;

namespace GARRETRA.BI.StoredProcessService.Exceptions
{
    [Serializable]
    public class StoredProcessNotFoundException : Exception
    {
        public StoredProcessNotFoundException()
            : base()
        {
        }

        public StoredProcessNotFoundException(string message)
            : base(message)
        {
        }

        public StoredProcessNotFoundException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        /// <summary>
        /// Deserialization constructor, so the exception can be rebuilt from serialized data. It
        /// adds no fields beyond those of the base class.
        /// </summary>
        protected StoredProcessNotFoundException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
