using System;
using GARRETRA.BI.StoredProcessService.Data;

namespace GARRETRA.BI.StoredProcessService.Design.Data
{
    /// <summary>
    /// Options that control the WSDL produced for an XML source or target.
    /// </summary>
    [Serializable]
    public class WsdlGenerationOptions
    {
        /// <summary>
        /// These default to false and Element, the first enum value. XmlSourceOrTarget sets the
        /// reference type to Type.
        /// </summary>
        private bool _embedWSDL;
        private WsdlReferenceType _wsdl_refType;

        /// <summary>
        /// Gets or sets a value indicating whether the XML schema is embedded in the exported WSDL.
        /// </summary>
        public bool EmbedSchemaInWSDL
        {
            get { return _embedWSDL; }
            set { _embedWSDL = value; }
        }

        /// <summary>
        /// Gets or sets the reference form used in the exported WSDL.
        /// </summary>
        public WsdlReferenceType WsdlReferenceType
        {
            get { return _wsdl_refType; }
            set { _wsdl_refType = value; }
        }
    }
}
