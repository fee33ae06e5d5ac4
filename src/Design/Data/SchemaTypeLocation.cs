using System;

namespace GARRETRA.BI.StoredProcessService.Design.Data
{
    /// <summary>
    /// Identifies the XML schema type of an XML source or target.
    /// </summary>
    [Serializable]
    public class SchemaTypeLocation
    {
        /// <summary>
        /// All three values start as null. Nothing here validates them.
        /// </summary>
        private string _namespace;
        private string _typeName;
        private string _uri;

        /// <summary>
        /// Gets or sets the namespace of the schema type.
        /// </summary>
        public string Namespace
        {
            get { return _namespace; }
            set { _namespace = value; }
        }

        /// <summary>
        /// Gets or sets the name of the schema type.
        /// </summary>
        public string TypeName
        {
            get { return _typeName; }
            set { _typeName = value; }
        }

        /// <summary>
        /// Gets or sets the location of the schema.
        /// </summary>
        public string Uri
        {
            get { return _uri; }
            set { _uri = value; }
        }
    }
}
