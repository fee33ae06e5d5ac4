using System;
using System.Collections.Generic;

namespace GARRETRA.BI.StoredProcessService.Design.OutputParameters
{
    /// <summary>
    /// Defines an output parameter and optionally gives it a parameter label and description that are shown in the user interface.
    /// </summary>
    [Serializable]
    public class OutputParameterDefinition : StoredProcessService.OutputParameters.OutputParameterDefinition
    {
        /// <summary>
        /// Creates a new OutputParameterDefinition. You must set the Name property.
        /// </summary>
        public OutputParameterDefinition()
            : base()
        {
        }

        /// <summary>
        /// Creates a new OutputParameterDefinition with a given name.
        /// </summary>
        /// <param name="name">The value for the Name property.</param>
        public OutputParameterDefinition(string name)
        {
            // The name is trimmed before it is checked and stored, so "  x " is stored as "x". A
            // whitespace-only name is rejected as out of range.
            if (name == null) 
                throw new ArgumentNullException("name", Localize.Text("Argument cannot be null"));
            name = name.Trim();
            if (name.Length == 0) 
                throw new ArgumentOutOfRangeException("name", Localize.Text("Argument cannot be empty"));
            this.Name = name;
        }

        /// <summary>
        /// Creates a new OutputParameterDefinition with a given name, label, description and type.
        /// </summary>
        /// <param name="name">The initial value for the Name property.</param>
        /// <param name="label">The initial value for the Label property.</param>
        /// <param name="description">The initial value for the Description property.</param>
        /// <param name="type">The initial value for the Type property.</param>
        public OutputParameterDefinition(string name,
                                    string label,
                                    string description,
                                    StoredProcessService.OutputParameters.OutputParameterType type)
        {
            // Same trimming and checks as the single-name constructor. Label, description and type
            // are stored as given, including null.
            if (name == null) 
                throw new ArgumentNullException("name", Localize.Text("Argument cannot be null"));
            name = name.Trim();
            if (name.Length == 0) 
                throw new ArgumentOutOfRangeException("name", Localize.Text("Argument cannot be empty"));
            this.Name = name;
            this.Label = label;
            this.Description = description;
            this.Type = type;
        }

        /// <summary>
        /// Gets or sets the name of the output parameter.
        /// </summary>
        public new string Name
        {
            // This hides the base member. Both this and the base property forward to the same
            // storage, so callers see the same value through either type.
            get { return base.Name; }
            set { base.Name = value; }
        }

        /// <summary>
        /// Gets or sets the <see cref="T:System.String"/> that appears in the 
        /// Stored Process user interface as the label for this <see cref="T:OutputParameterDefinition"/>.
        /// </summary>
        public new string Label
        {
            get { return base.Label; }
            set { base.Label = value; }
        }

        /// <summary>
        /// Gets or sets the <see cref="T:System.String"/> that appears in the Stored Process user interface
        /// as a longer explanation of
        /// this <see cref="T:OutputParameterDefinition"/>.
        /// </summary>
        public new string Description
        {
            get { return base.Description; }
            set { base.Description = value; }
        }

        /// <summary>
        /// Gets or sets the type of this <see cref="T:OutputParameterDefinition"/>.
        /// </summary>
        public new StoredProcessService.OutputParameters.OutputParameterType Type
        {
            get { return base.Type; }
            set { base.Type = value; }
        }
    }

    /// <summary>
    /// A typed List of OutputParameters with events
    /// </summary>
    public class OutputParameterList : Lists.EventedKeyedList<String, OutputParameterDefinition>
    {
        /// <summary>
        /// Internal: the list is created by its owner with the property name that its change events
        /// report.
        /// </summary>
        internal OutputParameterList(string propertyName)
            : base(propertyName)
        {
        }

        /// <summary>
        /// Adds a <see cref="T:GARRETRA.BI.StoredProcessService.Design.OutputParameters.OutputParameterDefinition"/> to
        /// the list with an ordered name.
        /// </summary>
        /// <exception cref="T:System.ArgumentNullException"/>
        /// <exception cref="T:System.ArgumentException"/>
        public new void Add(String name, OutputParameterDefinition parameter)
        {
            // The key must equal parameter.Name exactly, using a case-sensitive ordinal match, so
            // the list can always be indexed by a parameter's own name. A duplicate key raises
            // ArgumentException before anything is added.
            if (name == null)
                throw new ArgumentNullException(Localize.Text("Parameter name cannot be null"));
            if (parameter == null)
                throw new ArgumentNullException(Localize.Text("OutputParameter cannot be null"));
            if (ContainsKey(name))
                throw new ArgumentException(Localize.Text("This parameter name already exists"));
            if (name != parameter.Name)
                throw new ArgumentException(Localize.Text("The parameter name given name cannot differ from the parameter.Name property"));
            base.Add(name, parameter);
        }

        /// <summary>
        /// Adds a <see cref="T:OutputParameterDefinition"/> to the list.
        /// </summary>
        public void Add(OutputParameterDefinition parameter)
        {
            // The duplicate check is repeated in Add(name, parameter). The key used is always the
            // parameter's own Name.
            if (parameter == null)
                throw new ArgumentNullException(Localize.Text("OutputParameter cannot be null"));
            if (ContainsKey(parameter.Name))
                throw new ArgumentException(Localize.Text("This parameter name already exists"));

            Add(parameter.Name, parameter);
        }
    }
}
