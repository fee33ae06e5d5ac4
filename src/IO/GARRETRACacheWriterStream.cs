/*
 * Writes a cache entry through CacheWriter and records headers both as cache properties named with
 * an "HTTP:" prefix, which the reader stream strips again, and in the base lists. Because this
 * class does not override ProcessHeaderInfo, ContentType and the header lookups here see exactly
 * the headers set on this writer. Close closes and releases the writer once, and Write throws
 * after that.
 */
using System;

using GARRETRA.BI.StoredProcessService.Exec;
using GARRETRACache;
using GARRETRA.BI.Utilities;

namespace GARRETRA.BI.StoredProcessService.IO
{
    /// <summary>
    /// This class encapsulates an object of type GARRETRACache.CacheWriter.
    /// </summary>
    public class GARRETRACacheWriterStream : GARRETRACacheBaseStream
    {
        private CacheWriter _cacheWrtr;

        internal GARRETRACacheWriterStream(CacheWriter cacheWrtr, ExecutionContext executionContext, bool multipass)
            : base(executionContext, multipass)
        {
            _cacheWrtr = cacheWrtr;
        }

        public override bool CanWrite
        {
            get { return true; }
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            if (_closed) throw new NotSupportedException(Localize.Text("The writer has been closed."));
            if (buffer.Length <= offset) throw new NotSupportedException(Localize.Text("Buffer is too small for given offset, buffer.Length", new string[] { buffer.Length.ToString(Utils.InvariantCulture), offset.ToString(Utils.InvariantCulture) }));
            if (buffer.Length < offset + count) throw new NotSupportedException(Localize.Text("Buffer is too small for given offset and count", new string[] { buffer.Length.ToString(Utils.InvariantCulture), offset.ToString(Utils.InvariantCulture), count.ToString(Utils.InvariantCulture) }));
            // The wrapped Write takes a whole array, so the slice is copied into an array of
            // exactly count bytes.
            byte[] tmp = new byte[count];
            Array.Copy(buffer, offset, tmp, 0, count);
            Array ptrTmp = tmp;
            _cacheWrtr.Write(ref ptrTmp);
            _position += count;
        }

        public override void Close()
        {
            if (_cacheWrtr != null)
            {
                lock (_cacheWrtr)
                {
                    if (!_closed)
                    {
                        _cacheWrtr.Close();
                        System.Runtime.InteropServices.Marshal.FinalReleaseComObject(_cacheWrtr);
                        _cacheWrtr = null;
                        _closed = true;
                    }
                }
            }
        }

        public void SetHeaders(string[] name, string[] value)
        {
            if (name.Length != value.Length)
            {
                // Checked before any header is set, so mismatched arrays leave the headers
                // unchanged.
                throw new NotSupportedException(Localize.Text("The name and valu arrays must be of the same size"));
            }
            for (int i = 0; i < name.Length; i++)
            {
                this.SetHeaderValue(name[i], value[i]);
            }
        }

        /// <summary>
        /// Appends rather than replaces: after SetContentType("text/html") and
        /// SetContentType("text/plain"), both lookups on this writer return "text/html", the first
        /// entry.
        /// </summary>
        public void SetHeaderValue(string name, string value)
        {
            _cacheWrtr.SetProperty("HTTP:" + name, value);
            _hdrNames.Add(name);
            _hdrValues.Add(value);
        }

        /// <summary>
        /// Delegates to the base search over the headers this writer has set.
        /// </summary>
        public override string ContentType
        {
            get
            {
                return base.ContentType;
            }
        }

        /// <summary>
        /// Uses the exact spelling "Content-type", which the base ContentType search accepts on its
        /// first hit.
        /// </summary>
        public void SetContentType(string value)
        {
            this.SetHeaderValue("Content-type", value);
        }
    }
}
