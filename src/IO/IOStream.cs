/*
 * Abstract Stream base for the stored process streams. It reports no read, write or seek support
 * and throws NotSupportedException from Length, the Position setter, Seek, SetLength, Read, Write
 * and Close; derived streams override the operations they provide. Derived streams advance the
 * shared _position counter, which the Position getter returns. Flush is the only operation that
 * does nothing instead of throwing.
 */
using System;
using System.IO;

using GARRETRA.BI.Utilities;

namespace GARRETRA.BI.StoredProcessService.IO
{
    /// <summary>
    /// Base class for the stored process streams.  Every operation that a derived
    /// stream does not support throws a NotSupportedException.
    /// </summary>
    public abstract class IOStream : Stream
    {
        /// <summary>
        /// Count of bytes moved through the stream; only derived streams change it.
        /// </summary>
        [CLSCompliant(false)]
        protected internal long _position = 0;

        public override bool CanRead
        {
            get { return false; }
        }

        public override bool CanWrite
        {
            get { return false; }
        }

        public override bool CanSeek
        {
            get { return false; }
        }

        /// <summary>
        /// A no-op rather than a throw, so Flush calls succeed on every derived stream.
        /// </summary>
        public override void Flush()
        {
        }

        public override long Length
        {
            get { throw new NotSupportedException(Localize.Text("Length is not supported")); }
        }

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

        public override long Seek(long offset, SeekOrigin origin)
        {
            throw new NotSupportedException(Localize.Text("Seek is not supported"));
        }

        public override void SetLength(long value)
        {
            throw new NotSupportedException(Localize.Text("SetLength is not supported"));
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            throw new NotSupportedException(Localize.Text("Read is not supported"));
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            throw new NotSupportedException(Localize.Text("Write is not supported"));
        }

        /// <summary>
        /// Stream.Dispose calls Close, so a derived stream that does not override Close also throws
        /// when disposed, for example at the end of a using block.
        /// </summary>
        public override void Close()
        {
            throw new NotSupportedException(Localize.Text("Close is not supported."));
        }
    }
}
