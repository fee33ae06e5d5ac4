using System;

using GARRETRA.BI.Utilities;
using GARRETRA.BI.StoredProcessService.Data;

namespace GARRETRA.BI.StoredProcessService.Design.Data
{
    /// <summary>
    /// Specifies a typed generic unstructured input that can be consumed by many GARRETRA statements, language elements, and processes.
    /// In addition to the basic information about the input, the unstructured input named arguments
    /// that fully document the content that is consumed internally or through an input-only filename FileRef.
    /// The content-type and fileref can be used to execute a stored process in a way that mimics the
    /// traditional method of address input and output parameters.
    /// This is only possible because it is legal to specify an input only source for stored processes with a generic source or target.
    /// </summary>
    [Serializable]
    public abstract class GenericSourceOrTarget : DataSourceOrTarget
    {
        /// <summary>
        /// Constructs a new GenericSourceOrTarget
        /// </summary>
        protected GenericSourceOrTarget()
        {
            // The constructor of a derived type runs after this one; XmlSourceOrTarget changes the
            // value to XmlStream.
            this.Type = DataSourceOrTargetType.GenericStream;
        }

        #region Instance Properties
        /// <summary>
        /// The default MIME type until ContentType is set. XmlSourceOrTarget replaces it with
        /// text/xml.
        /// </summary>
        private string _contentType = @"application/unknown";
        private string _fileRef = "";
        /// <summary>
        /// Gets or sets the fileref of the output destination.
        /// </summary>
        /// <exception cref="T:ArgumentException">
        /// The Fileref was not a valid GARRETRA variable name or exceeds 8 characters.
        /// </exception>
        public virtual string Fileref
        {
            get { return _fileRef; }
            set
            {
                // A value is accepted only if it is non-null, a valid variable name and at most 8
                // characters. Otherwise ArgumentException is thrown, and both the fileref and Name
                // keep their previous values.
                if
                    (
                    (value != null) &&
                    (NamingUtilities.IsValidGARRETRAVariableName(value)) &&
                    (value.Length <= 8)
                    )
                    _fileRef = value;
                else
                    throw new ArgumentException(Localize.Text("Source/Target Fileref must be a valid GARRETRA Fileref name."));
                // Name follows the fileref on every successful set. A later direct set of Name
                // does not change the fileref.
                base.Name = _fileRef;
            }
        }

        /// <summary>
        /// Gets or sets the mime type of the output destination.
        /// </summary>
        public virtual string ContentType
        {
            get { return _contentType; }
            set { _contentType = value; }
        }
        /// <summary>
        /// Defaults to false.
        /// </summary>
        private bool _multipass;

        /// <summary>
        /// Gets or sets a value indicating whether a generic input may be read multiple times
        /// or only once.
        /// </summary>
        public virtual bool Multipass
        {
            get { return _multipass; }
            set { _multipass = value; }
        }

        #endregion
    }

    /// <summary>
    /// Describes a generic input data source
    /// </summary>
    [Serializable]
    public sealed class GenericSource : GenericSourceOrTarget
    {
        /// <summary>
        /// Creates a new GenericSource. Client Code can use object initializer to set all the properties and
        /// does not need to call any other methods.
        /// </summary>
        public GenericSource()
            : base()
        {
        }
    }

    /// <summary>
    /// Describes a generic output data source
    /// </summary>
    [Serializable]
    public sealed class GenericTarget : GenericSourceOrTarget
    {
        /// <summary>
        /// Creates a new GenericTarget. Client Code can use object initializer to set all the properties and
        /// does not need to call any other methods.
        /// </summary>
        public GenericTarget()
            : base()
        {
        }
    }
}
