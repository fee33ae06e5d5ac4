using System;
using GARRETRA.BI.StoredProcessService.Data;

namespace GARRETRA.BI.StoredProcessService.Design.Data
{
    /// <summary>
    /// Design-time form of Data.IDataTarget with settable text properties. Type stays read-only.
    /// </summary>
    public interface IDataTarget
    {
        /// <summary>
        /// Gets or sets the description of the data target
        /// </summary>
        string Description { get;set;}
        /// <summary>
        /// Gets or sets the label of the data target
        /// </summary>
        string Label { get;set;}
        /// <summary>
        /// Gets or sets the name of the data target
        /// </summary>
        string Name { get;set;}
        DataSourceOrTargetType Type { get; }
    }
}
