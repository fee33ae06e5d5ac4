/*
 * Reads a cache entry as a forward-only stream and exposes the entry's HTTP-prefixed properties as
 * headers. Read calls the cache reader, which returns -1 at end and may return an empty chunk
 * while data is not yet there; in that case it sleeps briefly and polls again, so a Read blocks
 * until bytes or end arrive. Headers are loaded on the first header request through the cache
 * service of the stored process server in the execution context, keyed by the reader's UUID, and
 * are not fetched again. Rewind works only on multipass streams.
 */
using System;
using System.Threading;
using System.Collections.Generic;

using GARRETRA.BI.StoredProcessService.Exec;

using GARRETRACache;
using GARRETRAStoredProcess;

using GARRETRA.BI.Utilities;


namespace GARRETRA.BI.StoredProcessService.IO
{
    public class GARRETRACacheReaderStream : GARRETRACacheBaseStream
    {
        private CacheReader _cacheRdr;

        /// <summary>
        /// Set from the reader's -1 result, not from an empty chunk.
        /// </summary>
        private bool _eos = false;

        /// <summary>
        /// Ensures cache properties are fetched only once per stream.
        /// </summary>
        private bool _headersProcessed = false;

        internal GARRETRACacheReaderStream(CacheReader cacheRdr, Exec.ExecutionContext executionContext, bool multipass)
            : base(executionContext, multipass)
        {
            _cacheRdr = cacheRdr;
        }

        public override bool CanRead
        {
            get { return true; }
        }

        /// <summary>
        /// Same behaviour as the base: reports bytes read so far, and setting it throws.
        /// </summary>
        public override long Position
        {
            get
            {
                return _position;
            }
            set
            {
                throw new NotSupportedException(Localize.Text("Setting the Position is not supported"));
            }
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            if (_eos) return 0;
            if (_closed) throw new NotSupportedException(Localize.Text("The reader has been closed."));
            if (buffer.Length <= offset) throw new NotSupportedException(Localize.Text("Buffer is too small for given offset, buffer.Length", new string[] { buffer.Length.ToString(Utils.InvariantCulture), offset.ToString(Utils.InvariantCulture) }));
            if (buffer.Length < offset + count) throw new NotSupportedException(Localize.Text("Buffer is too small for given offset and count", new string[] { buffer.Length.ToString(Utils.InvariantCulture), offset.ToString(Utils.InvariantCulture), count.ToString(Utils.InvariantCulture) }));
            Array ary;
            int i = 0;
            int j = 0;
            int lim = 0;
            // j holds the result of the most recent reader call; the loop stops when count is
            // filled or the reader reports -1.
            while ((i < count) && (j != -1))
            {
                lim = count - i;
                j = _cacheRdr.Read(lim, out ary);
                if (ary.Length > 0)
                {
                    int idx = offset + i;
                    byte[] tmpBuf = (byte[])ary;
                    // Copies into the caller's buffer just after the bytes already delivered by
                    // this call.
                    Array.Copy(tmpBuf, 0, buffer, idx, ary.Length);
                    _position += ary.Length;
                    i += ary.Length;
                }
                else if (ary.Length == 0)
                {
                    // An empty chunk without -1 means the data is not ready yet, so the loop waits
                    // 10 ms and asks again.
                    Thread.Sleep(10);
                }
            }
            // End is flagged after the loop, so bytes that came with the -1 result are still
            // returned now and only the next Read returns 0.
            if (j == -1) _eos = true;
            return i;
        }

        public override void Close()
        {
            if (_cacheRdr != null)
            {
                lock (_cacheRdr)
                {
                    if (!_closed)
                    {
                        _cacheRdr.Close();
                        System.Runtime.InteropServices.Marshal.FinalReleaseComObject(_cacheRdr);
                        _cacheRdr = null;
                        _closed = true;
                    }
                }
            }
        }

        public int Available
        {
            // Passes through to the reader, so it can only be read before Close.
            get { return _cacheRdr.Available(); }
        }

        public void Rewind()
        {
            // Streams created without multipass throw here before the reader is touched.
            if (!_multipass) throw new NotSupportedException(Localize.Text("Rewinding is not supported unless the stream is"));
            _cacheRdr.Rewind();
            // Clearing end-of-stream and Position lets reading start again from the first byte.
            _eos = false;
            _position = 0L;
        }

        protected internal override void ProcessHeaderInfo()
        {
            if (_headersProcessed)
            {
                return;
            }
            else
            {
                Array v;
                _cacheRdr.Read(0, out v);

                // The execution context's server must be castable to IStoredProcessServer; the
                // cast throws otherwise.
                CacheService csvc = ((IStoredProcessServer)_executionContext.StoredProcessServer).CacheService;
                Array aryPropNames;
                Array aryPropValues;
                csvc.GetCacheProperties(_cacheRdr.GetUUID(), out aryPropNames, out aryPropValues);
                // Replaces any lists built earlier, so names added before this point are dropped.
                _hdrNames = new List<string>(aryPropNames.Length);
                _hdrValues = new List<string>(aryPropValues.Length);
                // Uses the array's own bounds, so a COM array whose lower bound is not zero is
                // still walked correctly; values are read with the same index as names.
                for (int i = aryPropNames.GetLowerBound(0); i <= aryPropNames.GetUpperBound(0); i++)
                {
                    string tmpName = (string)aryPropNames.GetValue(i);
                    // The prefix test ignores case and the first five characters are stripped, so
                    // "http:Content-type" becomes "Content-type"; properties without the prefix
                    // are skipped.
                    if (tmpName.ToUpper(Utils.InvariantCulture).StartsWith("HTTP:"))
                    {
                        tmpName = tmpName.Substring(5);
                        _hdrNames.Add(tmpName);
                        _hdrValues.Add((string)aryPropValues.GetValue(i));
                    }
                }
                // Set only after the lists are filled; if fetching throws, the next header request
                // tries again.
                _headersProcessed = true;
            }
        }
    }
}
