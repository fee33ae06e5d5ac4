using System;

namespace GARRETRA.BI.StoredProcessService.Data
{
    /// <summary>
    /// The XML reference form used when exporing WSDL
    /// </summary>
    public enum WsdlReferenceType
    {
        /// <summary>
        /// WSDL is exported using element reference
        /// </summary>
        Element,
        /// <summary>
        /// WSDL is exported using type definition
        /// </summary>
        Type
    }
}
