using System;

namespace GARRETRA.BI.StoredProcessService.Data
{
    /// <summary>
    /// Provides a simplified high level interface for inputs.
    /// </summary>
    public interface IDataSource
    {
        /// <summary>
        /// Gets the descriptive <see cref="T:System.String"/> that values this data source using an expression.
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
        /// Gets un underlying type classification.
        /// </summary>
        DataSourceOrTargetType Type { get;}
    }
}
