/*
 * Adapts a stored process BinaryStream COM object to a read-only .NET Stream. Read keeps asking
 * the wrapped stream for the bytes still missing until the request is filled or an empty chunk
 * marks end of stream, and advances the inherited _position by every byte copied. Close closes and
 * releases the COM object once, and later calls do nothing. Once end of stream is reached, Read
 * returns 0 before any other check, even after Close.
 */
using System;
using System.Runtime.InteropServices;

using GARRETRAStoredProcess;
using GARRETRA.BI.Utilities;

namespace GARRETRA.BI.StoredProcessService.IO
{
    /// <summary>
    /// This class encapsulates an object of type GARRETRAStoredProcess.BinaryStream
    /// for reading an input stream.
    /// </summary>
    public class GARRETRABinaryReaderStream : IOStream
    {
        private BinaryStream _binRdr;

        private bool _closed = false;
        /// <summary>
        /// Sticky: once set by an empty chunk, later Reads return 0 without calling the wrapped
        /// stream.
        /// </summary>
        private bool _eos = false;

        /// <summary>
        /// Constructs an object that encapsulates the GARRETRA BinaryStream functionality for
        /// reading an input stream.
        /// </summary>
        /// <param name="binrdr">the BinaryStream to encapsulate</param>
        [CLSCompliant(false)]
        public GARRETRABinaryReaderStream(BinaryStream binrdr)
        {
            _binRdr = binrdr;
        }

        public override bool CanRead
        {
            get { return true; }
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            if (_eos) return 0;
            if (_closed) throw new NotSupportedException(Localize.Text("The reader has been closed."));
            if (buffer.Length <= offset) throw new NotSupportedException(Localize.Text("Buffer is too small for given offset, buffer.Length", new string[] { buffer.Length.ToString(Utils.InvariantCulture), offset.ToString(Utils.InvariantCulture) }));
            // Offset must fall inside the buffer and offset plus count must fit; with a 10-byte
            // buffer, offset 4 and count 8 fail here because 12 > 10.
            if (buffer.Length < offset + count) throw new NotSupportedException(Localize.Text("Buffer is too small for given offset and count", new string[] { buffer.Length.ToString(Utils.InvariantCulture), offset.ToString(Utils.InvariantCulture), count.ToString(Utils.InvariantCulture) }));
            Array ary;
            int i = 0;
            int lim = 0;
            while ((i < count) && (!_eos))
            {
                // Requests only what is still missing: for count 100 and a first chunk of 60
                // bytes, the next request is for 40.
                lim = count - i;
                _binRdr.Read(lim, out ary);
                if (ary.Length > 0)
                {
                    int idx = offset + i;
                    // The chunk is cast to byte[], so the wrapped stream must return a byte array.
                    byte[] tmpBuf = (byte[])ary;
                    for (int j = 0; j < ary.Length; j++) buffer[idx + j] = tmpBuf[j];
                    _position += ary.Length;
                    i += ary.Length;
                }
                else
                {
                    _eos = true;
                }
            }
            return i;
        }

        public override void Close()
        {
            if (_binRdr != null)
            {
                // The lock plus the _closed check make Close run the close-and-release steps at
                // most once; after that the field is null and the outer check skips everything.
                lock (_binRdr)
                {
                    if (!_closed)
                    {
                        _binRdr.Close();
                        System.Runtime.InteropServices.Marshal.FinalReleaseComObject(_binRdr);
                        _binRdr = null;
                        _closed = true;
                    }
                }
            }
        }

        /// <summary>
        /// Passes through to the wrapped stream, so it can only be read while the stream is open.
        /// </summary>
        public string CallerEncoding
        {
            get
            {
                return _binRdr.CallerEncoding;
            }
        }

        public string StreamEncoding
        {
            get
            {
                return _binRdr.StreamEncoding;
            }
        }
    }
}
