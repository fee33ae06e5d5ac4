/*
 * Common base for streams over cache entries, holding the execution context, the multipass flag
 * and two parallel lists of header names and values. Every header lookup first calls
 * ProcessHeaderInfo, a hook that does nothing here and that a reader overrides to fill the lists;
 * the lookup then searches those lists. ContentType and GetHeaderValue pick duplicates
 * differently: ContentType prefers an exact "Content-type", while GetHeaderValue returns the first
 * match.
 */
using System;
using System.Collections.Generic;

namespace GARRETRA.BI.StoredProcessService.IO
{
    /// <summary>
    /// The base stream for cached stored process streams.
    /// </summary>
    public abstract class GARRETRACacheBaseStream : IOStream, IContentType
    {
        [CLSCompliant(false)]
        protected internal Exec.ExecutionContext _executionContext;

        [CLSCompliant(false)]
        protected internal bool _closed = false;

        [CLSCompliant(false)]
        protected internal bool _multipass = false;

        /// <summary>
        /// Parallel to _hdrValues: the name at index i belongs to the value at index i, so both
        /// must always be added to together.
        /// </summary>
        [CLSCompliant(false)]
        protected internal List<string> _hdrNames = new List<string>();

        [CLSCompliant(false)]
        protected internal List<string> _hdrValues = new List<string>();

        internal GARRETRACacheBaseStream(Exec.ExecutionContext executionContext, bool multipass)
        {
            _executionContext = executionContext;
            _multipass = multipass;
        }

        /// <summary>
        /// Headers are processed first, as in GetHeaders. An exact "Content-type" match ends the
        /// search at once. Otherwise the last match that differs only in case wins.
        /// </summary>
        public virtual string ContentType
        {
            get
            {
                this.ProcessHeaderInfo();
                string ct = null;
                for (int i = 0; i < _hdrNames.Count; i++)
                {
                    // For headers "content-type"=a then "CONTENT-TYPE"=b the result is b; if
                    // "Content-type"=c follows, the result is c.
                    if (_hdrNames[i] == "Content-type")
                    {
                        ct = _hdrValues[i];
                        break;
                    }
                    else if (_hdrNames[i].ToLower(Utils.InvariantCulture) == "content-type")
                    {
                        ct = _hdrValues[i];
                    }
                }
                return ct;
            }
        }

        /// <summary>
        /// Empty by default, so on a stream that does not override it the headers are only those
        /// already added to the lists.
        /// </summary>
        protected internal virtual void ProcessHeaderInfo()
        {
       
        }

 
        /// <summary>
        /// Returns array copies, so callers cannot change the stored lists.
        /// </summary>
        public void GetHeaders(out string[] names, out string[] values)
        {
            this.ProcessHeaderInfo();
            names = _hdrNames.ToArray();
            values = _hdrValues.ToArray();
        }

        /// <summary>
        /// When caseInsensitive is true both sides are lowered with the invariant culture, so
        /// "CONTENT-TYPE" matches a stored "Content-type"; the first match wins and no match gives
        /// null.
        /// </summary>
        public string GetHeaderValue(string name, bool caseInsensitive)
        {
            this.ProcessHeaderInfo();
            string sName;
            if (caseInsensitive)
            {
                sName = name.ToLower(Utils.InvariantCulture);
            }
            else
            {

                sName = name;
            }
            string value = null;

            for (int i = 0; i < _hdrNames.Count; i++)
            {
                string n;
                if (caseInsensitive)
                {
                    n = _hdrNames[i].ToLower(Utils.InvariantCulture);
                }
                else
                {
                    n = _hdrNames[i];
                }

                if (sName == n)
                {
                    value = _hdrValues[i];
                    break;
                }
            }
            return value;
        }
    }
}
