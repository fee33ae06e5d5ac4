/*
 * Read-only contract giving an output parameter's name, label, description, type, string Value and
 * TypedValueValid flag.
 */
using System;

namespace GARRETRA.BI.StoredProcessService.Exec
{
    public interface IOutputParameter
    {
        string Name { get;}
        string Label { get;}
        string Description { get;}
        OutputParameters.OutputParameterType Type { get;}
        string Value { get;}
        bool TypedValueValid { get;}
    }
}
