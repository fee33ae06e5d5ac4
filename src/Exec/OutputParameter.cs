/*
 * Holds the value returned for one output parameter after a stored process runs, keeping both the
 * raw string and a value parsed according to the Type declared in the inherited definition.
 * Setting Value (only possible inside the assembly) logs the call, stores the string, then parses
 * it into T and records whether parsing succeeded; TypedValue and TypedValueValid read that result
 * back. Type must already be set when Value is assigned, because it chooses the parse branch, and
 * T must match the type that branch produces. The second class carries an execution status to
 * event handlers.
 */
using System;

namespace GARRETRA.BI.StoredProcessService.Exec
{
    /// <summary>
    /// This class provides access to the retrieved value after a stored process execution of an
    /// assigned output parameter.
    /// </summary>
    public class OutputParameter<T> : StoredProcessService.OutputParameters.OutputParameterDefinition, IOutputParameter
    {

        /// <summary>
        /// Raw string from the last set; reads as an empty string until Value is first assigned.
        /// </summary>
        private string _value = "";

        private T _typedValue;

        /// <summary>
        /// False until a set parses successfully, and reflects only the most recent set.
        /// </summary>
        private bool _typedValueValid;

        public string Value
        {
            get
            {
                return _value;
            }
            internal set
            {
                Utils.Log.DebugFormat("Setting Output Parameter '{0}' of type '{1}' with value '{2}'", this.Name, this.Type.ToString(), value);
                _value = value;
                // Each case casts through object to T, so T must be DateTime for Date, Time and
                // TimeStamp, double for Double, int for Integer and string for String, or the cast
                // throws InvalidCastException. When TryParse fails it leaves the default (0 or
                // DateTime.MinValue), which is stored with the valid flag false.
                switch (this.Type)
                {
                    case StoredProcessService.OutputParameters.OutputParameterType.Date:
                        DateTime dt;
                        _typedValueValid = DateTime.TryParse(_value, out dt);
                        _typedValue = (T)(object)dt;
                        break;
                    case StoredProcessService.OutputParameters.OutputParameterType.Double:
                        double dbl;
                        _typedValueValid = double.TryParse(_value, out dbl);
                        _typedValue = (T)(object)dbl;
                        break;
                    case StoredProcessService.OutputParameters.OutputParameterType.Integer:
                        int i;
                        _typedValueValid = int.TryParse(_value, out i);
                        _typedValue = (T)(object)i;
                        break;
                    case StoredProcessService.OutputParameters.OutputParameterType.String:
                        _typedValueValid = true;
                        _typedValue = (T)(object)_value;
                        break;
                    case StoredProcessService.OutputParameters.OutputParameterType.Time:
                        DateTime tm;
                        _typedValueValid = DateTime.TryParse(_value, out tm);
                        _typedValue = (T)(object)tm;
                        break;
                    case StoredProcessService.OutputParameters.OutputParameterType.TimeStamp:
                        DateTime ts;
                        _typedValueValid = DateTime.TryParse(_value, out ts);
                        //  This should catch dates stored in non-standard format
                        if (!_typedValueValid)
                        {
                            // Fallback for a value whose date and time are joined by a colon: only
                            // the first colon is replaced by a space, so "date:hh:mm:ss" becomes
                            // "date hh:mm:ss" and is parsed again.
                            string v = _value;
                            int p = v.IndexOf(':');
                            // A missing colon (-1) or a colon in the first position is left alone,
                            // and the value stays invalid.
                            if (p > 0 && v.Length > 1 && p < v.Length)
                            {
                                v = v.Substring(0, p) + " " + v.Substring(p + 1);
                                _typedValueValid = DateTime.TryParse(v, out ts);
                            }
                        }
                        _typedValue = (T)(object)ts;
                        break;
                }
                // The log shows only whether parsing succeeded; the parsed value itself is not
                // written.
                Utils.Log.DebugFormat("Set of Output Parameter {0} complete, value was '{1}'", this.Name, _typedValueValid ? "Valid" : "Invalid");
            }
        }

        public T TypedValue
        {
            get { return _typedValue; }
        }

        public bool TypedValueValid
        {
            get { return _typedValueValid; }
        }
    }


    /// <summary>
    /// Immutable event data: the status is fixed by the constructor and exposed read-only.
    /// </summary>
    public class ExecutionStatusEventArgs : EventArgs
    {
        private Execution.ExecutionStatusOptions _executionStatus;
        public ExecutionStatusEventArgs(Execution.ExecutionStatusOptions executionStatus)
            : base()
        {
            _executionStatus = executionStatus;
        }

        public Execution.ExecutionStatusOptions ExecutionStatus
        {
            get { return _executionStatus; }
        }
    }
}
