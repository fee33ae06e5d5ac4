namespace GARRETRA.BI.StoredProcessService.Data
{
    /// <summary>
    /// Used to internally identify the type of a typed input or output of a stored process.
    /// </summary>
    public enum DataSourceOrTargetType
    {
        /// <summary>
        /// The input or output is a generic unstructured reference with well named arguments for content-type, fileref, etc.
        /// </summary>
        GenericStream,

        /// <summary>
        /// The input or output is an XML document. It is a generic unstructured reference with extra well named arguments for schema type and location.
        /// </summary>
        XmlStream
    }
}
