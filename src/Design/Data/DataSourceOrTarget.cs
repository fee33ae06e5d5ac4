using System;
using GARRETRA.BI.Utilities;
using GARRETRA.BI.StoredProcessService.Data;

namespace GARRETRA.BI.StoredProcessService.Design.Data
{
    /// <summary>
    /// Provides a common high level interface for inputs and outputs.
    /// </summary>
    [Serializable]
    public abstract class DataSourceOrTarget : IDataSource, IDataTarget
    {
        #region Instance Properties

        /// <summary>
        /// Gets or sets the <see cref="T:System.String"/> that values this data source using an expression.
        /// </summary>
        public virtual string Description
        {
            get { return _desc; }
            set { _desc = value; }
        }
        private string _desc;

        /// <summary>
        /// Gets or sets the <see cref="T:System.String"/> that provides a name suitable for human reference.
        /// </summary>
        public virtual string Label
        {
            get { return _label; }
            set { _label = value; }
        }
        private string _label;

        /// <summary>
        /// Gets or sets the <see cref="T:System.String"/> that provides a name suitable for program access.
        /// </summary>
        public virtual string Name
        {
            get
            {
                // Null is turned into an empty string on read and stored back, so Name never
                // returns null.
                if (String.IsNullOrEmpty(_name))
                    _name = "";

                return _name;
            }
            set { _name = value; }
        }
        private string _name;

        /// <summary>
        /// Gets un underlying type classification.
        /// </summary>
        public DataSourceOrTargetType Type
        {
            get { return _type; }
            // The setter is internal, so only the constructors of derived types set GenericStream
            // or XmlStream.
            internal set { _type = value; }
        }
        private DataSourceOrTargetType _type;
        #endregion

        /// <summary>
        /// Returns the value equivalent to the Label that is the user interface presentation name of the object.
        /// </summary>
        public override string ToString()
        {
            // Falls back to Name when Label is null or empty. Returns an empty string if neither
            // has been set.
            if (string.IsNullOrEmpty(Label))
                return Name;
            else
                return Label;
        }
    }
}
