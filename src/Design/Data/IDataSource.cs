using System;
using GARRETRA.BI.StoredProcessService.Data;

namespace GARRETRA.BI.StoredProcessService.Design.Data
{
    /// <summary>
    /// Design-time form of Data.IDataSource with settable text properties. Type stays read-only.
    /// </summary>
    public interface IDataSource
    {
        /// <summary>
        /// Gets or sets the description of the data source
        /// </summary>
        string Description { get;set;}
        /// <summary>
        /// Gets or sets the label of the data source
        /// </summary>
        string Label { get;set;}
        /// <summary>
        /// Gets or sets the name of the data source
        /// </summary>
        string Name { get;set;}
        DataSourceOrTargetType Type { get;}
    }
}
