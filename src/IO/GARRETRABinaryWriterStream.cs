/*
 * Adapts a stored process BinaryStream COM object to a write-only .NET Stream. Write validates the
 * slice, copies it into an array of exactly count bytes and hands that array to the wrapped
 * stream, then adds count to Position. Close closes and releases the COM object once; any Write
 * after that throws NotSupportedException.
 */
using System;
using System.Runtime.InteropServices;

using GARRETRAStoredProcess;
using GARRETRA.BI.Utilities;

namespace GARRETRA.BI.StoredProcessService.IO
{
    /// <summary>
    /// This class encapsulates an object of type GARRETRAStoredProcess.BinaryStream
    /// for writing an output stream.
    /// </summary>
    public class GARRETRABinaryWriterStream : IOStream
    {
        private BinaryStream _binWrtr;

        private bool _closed = false;

        [CLSCompliant(false)]
        public GARRETRABinaryWriterStream(BinaryStream binwrtr)
        {
            _binWrtr = binwrtr;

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
            // The wrapped Write takes a whole array, so the slice is copied out first; offset 2
            // and count 3 send exactly those 3 bytes.
            byte[] tmp = new byte[count];
            Array.Copy(buffer, offset, tmp, 0, count);
            Array ptrTmp = tmp;
            _binWrtr.Write(ref ptrTmp);
            // Position grows by the requested count; nothing is read back from the wrapped Write.
            _position += count;
        }

        public override void Close()
        {
            if (_binWrtr != null)
            {
                // Locking on the COM object and checking _closed keep the close-and-release steps
                // to a single run.
                lock (_binWrtr)
                {
                    if (!_closed)
                    {
                        _binWrtr.Close();
                        System.Runtime.InteropServices.Marshal.FinalReleaseComObject(_binWrtr);
                        _binWrtr = null;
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
                return _binWrtr.CallerEncoding;
            }
        }

        public string StreamEncoding
        {
            get
            {
                return _binWrtr.StreamEncoding;
            }
        }
    }
}
