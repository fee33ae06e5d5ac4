using System;
using GARRETRA.BI.StoredProcessService.Data;

namespace GARRETRA.BI.StoredProcessService.Design.Data
{
    /// <summary>
    /// Specifies a typed XML input that can be consumed by many GARRETRA statements.
    /// In addition to the name and subjective content description, the XML input contains the named arguments
    /// that fully document the content that is consumed internally or through an input only filename FileRef.
    /// The schema type-name and namespace can map a subject | object internally using the XML map methods or externally map the
    /// input and represent it in a custom structure.
    /// The XML content-type and fileref can be used to execute a stored process in a way that mimics the
    /// traditional method of Address input and Output parameters.  
    /// This is only possible because it is legal to specify an input only source for stored processes with a generic source or target.
    /// </summary>
    [Serializable]
    public abstract class XmlSourceOrTarget : GenericSourceOrTarget
    {
        /// <summary>
        /// Constructs a new XmlSourceOrTarget
        /// </summary>
        protected XmlSourceOrTarget()
        {
            // The base constructor has already set GenericStream and application/unknown; these
            // lines overwrite both.
            this.Type = DataSourceOrTargetType.XmlStream;
            // Field initialisers run before the constructor body, so the options object already
            // exists here.
            WsdlGenerationOptions.WsdlReferenceType = WsdlReferenceType.Type;
            this.ContentType = @"text/xml";
        }

        #region Instance Properties
        /// <summary>
        /// Created once per instance and exposed read-only. Callers change the contents rather than
        /// replacing the object.
        /// </summary>
        private SchemaTypeLocation _schemaTypeLocation = new SchemaTypeLocation();
        private WsdlGenerationOptions _wsdlGenerationOptions = new WsdlGenerationOptions();

        /// <summary>
        /// Gets the SchemaTypeLocation object that specifies the QName | UriThe of the XML element or type of the source or target.
        /// That information is used when generating WSDL for the Stored Process.
        /// </summary>
        public SchemaTypeLocation SchemaTypeLocation
        {
            get { return _schemaTypeLocation; }
        }

        /// <summary>
        /// Gets the WsdlGenerationOptions object that controls whether to embed the XML Schema within the
        /// exported WSDL and whether to produce WSDL with an element-based or a Type based interface.
        /// </summary>
        public WsdlGenerationOptions WsdlGenerationOptions
        {
            get { return _wsdlGenerationOptions; }
        }
        #endregion
    }

    /// <summary>
    /// Describes an XML input  data source
    /// </summary>
    [Serializable]
    public sealed class XmlSource : XmlSourceOrTarget
    {
        /// <summary>
        /// Creates a new XmlSource. Client Code can use object initializer to set all the properties and
        /// does not need to call any other methods.
        /// </summary>
        public XmlSource()
            : base()
        {
        }
    }

    /// <summary>
    /// Describes an XML output  data source
    /// </summary>
    [Serializable]
    public sealed class XmlTarget : XmlSourceOrTarget
    {
        /// <summary>
        /// Creates a new XmlTarget. Client Code can use object initializer to set all the properties and
        /// does not need to call any other methods.
        /// </summary>
        public XmlTarget()
            : base()
        {
        }
    }
}
