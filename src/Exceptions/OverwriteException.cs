/*
 * Exception for a failed overwrite that carries two extra values: a status code saying which step
 * failed, and a result string. Both are set through internal setters by code in this assembly.
 * Both also survive serialization, because GetObjectData writes them under fixed keys and the
 * protected constructor reads them back under the same keys.
 */
using System;
using System.Runtime.Serialization;
using System.Text;

namespace GARRETRA.BI.StoredProcessService.Exceptions
{
    [Serializable]
    public class OverwriteException : Exception
    {
        private OverwriteStatus _statusEnum;
        private string _omrResult = "";

        /// <summary>
        /// NotSet is the enum's default value, and it is what Status holds when nothing assigns it.
        /// </summary>
        public enum OverwriteStatus { NotSet, NoOverwriteRequested, NoReadMetadata, AddFailed, DeleteFailed, UnspecifiedFailure };

        public OverwriteException()
            : base()
        {
        }

        public OverwriteException(string message)
            : base(message)
        {
        }

        public OverwriteException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        /// <summary>
        /// Restores the two extra fields. The key names "statusEnum" and "omrResult" must match the
        /// ones written in GetObjectData, or deserialization fails.
        /// </summary>
        protected OverwriteException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
            if (info == null)
            {
                throw new ArgumentNullException("info", Localize.Text("Argument cannot be null"));
            }
            _statusEnum = (OverwriteStatus)info.GetValue("statusEnum", typeof(OverwriteStatus));
            _omrResult = info.GetString("omrResult");
        }

        [System.Security.Permissions.SecurityPermissionAttribute(System.Security.Permissions.SecurityAction.Demand, SerializationFormatter = true)]
        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            if (info == null)
            {
                throw new ArgumentNullException("info", Localize.Text("Argument cannot be null"));
            }

            // Base data goes first so the message and inner exception are stored alongside the two
            // custom values.
            base.GetObjectData(info, context);

            info.AddValue("statusEnum", _statusEnum);
            info.AddValue("omrResult", _omrResult);
        }

        public OverwriteStatus Status
        {
            get
            {
                return _statusEnum;
            }

            // Setter is internal, so callers outside the assembly can read the status but not
            // change it.
            internal set
            {
                _statusEnum = value;
            }
        }

        public string OmrResult
        {
            get
            {
                return _omrResult;
            }

            internal set
            {
                _omrResult = value;
            }
        }
    }
}
