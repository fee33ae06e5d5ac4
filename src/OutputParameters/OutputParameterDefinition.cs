/*
 * Describes an output parameter by name, declared type, label and description. Every setter is
 * internal, so only this assembly fills a definition, and the protected constructor means
 * instances exist only as derived classes such as OutputParameter<T>. Names are validated, label
 * and description are never null, and the type starts as String.
 */
using System;
using GARRETRA.BI.Utilities;

namespace GARRETRA.BI.StoredProcessService.OutputParameters
{

    /// <summary>
    /// This class defines the definition of an output parameter: its name, type,
    /// label and description.
    /// </summary>
    [Serializable]
    public class OutputParameterDefinition
    {
        /// <summary>
        /// Starts empty; the validity check applies only when a name is assigned.
        /// </summary>
        private string _name = "";
        private OutputParameterType _type = OutputParameterType.String;
        private string _label = "";
        private string _desc = "";

        protected OutputParameterDefinition()
        {
        }

        public string Name
        {
            get
            {
                return _name;
            }
           // Only names that pass the GARRETRA variable name check are accepted; anything else throws
           // and the previous name is kept.
           internal set
            {
                if (NamingUtilities.IsValidGARRETRAVariableName(value))
                {
                    _name = value;
                }
                else
                {
                    throw new ArgumentException(Localize.Text("The value given is not a valid GARRETRA macro name"), "Name");
                }
            }
        }

        public string Label
        {
            get
            {
                return _label;
            }
            internal set
            {
                // Null is stored as an empty string, so readers never get null.
                if (value == null)
                {
                    _label = "";
                }
                else
                {
                    _label = value;
                }
            }
        }

        public string Description
        {
            get
            {
                return _desc;
            }
            internal set
            {
                if (value == null)
                {
                    _desc = "";
                }
                else
                {
                    _desc = value;
                }
            }
        }

        public OutputParameterType Type
        {
            get
            {
                return _type;
            }
            // Not validated; OutputParameter<T> reads it when its Value is set, so assign Type
            // before Value.
            internal set
            {
                _type = value;
            }
        }
    }

    /// <summary>
    /// Members are numbered from 0 in the order listed, so String is 0, which is also the default
    /// of an uninitialised field; reordering changes every number.
    /// </summary>
    [Serializable]
    public enum OutputParameterType : int
    {
        String,
        Date,
        Double,
        Integer,
        Time,
        TimeStamp
    }
}
