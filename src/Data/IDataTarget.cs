using System;

namespace GARRETRA.BI.StoredProcessService.Data
{
    /// <summary>
    /// Provides a simplified high level interface for Outputs.
    /// </summary>
    public interface IDataTarget
    {
        /// <summary>
        /// Gets the descriptive <see cref="T:System.String"/> of the output.
        /// </summary>
        string Description { get;}

        /// <summary>
        /// <see cref="T:System.String"/>that provides a name suitable for human reference.
        /// </summary>
        string Label { get;}

        /// <summary>
        /// Gets the <see cref="T:System.String"/> that provides a name suitable for program access.
        /// </summary>
        string Name { get;}

        /// <summary>
        /// Classifies the output. DataSourceOrTarget sets it in its constructors to GenericStream
        /// or XmlStream.
        /// </summary>
        DataSourceOrTargetType Type { get; }

    }
}
