using System;
using System.Runtime.InteropServices;

using GARRETRAStoredProcess;
using GARRETRA.BI.Utilities;

namespace GARRETRA.BI.StoredProcessService.IO
{
    /// <summary>
    /// This class encapsulates an object of type GARRETRAStoredProcess.TextStream
    /// for reading a text input stream.
    /// </summary>
    public class GARRETRATextReaderStream : IOStream
    {
        private TextStream _txtRdr;

        private bool _closed = false;
        private bool _eos = false;
        private byte[] _pending;
        private int _pendingIndex;

        /// <summary>
        /// Constructs an object that encapsulates the GARRETRA TextStream functionality for
        /// reading a text input stream.
        /// </summary>
        /// <param name="txtrdr">the TextStream object to encapsulate</param>
        [CLSCompliant(false)]
        public GARRETRATextReaderStream(TextStream txtrdr)
        {
            _txtRdr = txtrdr;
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
            if (buffer.Length < offset + count) throw new NotSupportedException(Localize.Text("Buffer is too small for given offset and count", new string[] { buffer.Length.ToString(Utils.InvariantCulture), offset.ToString(Utils.InvariantCulture), count.ToString(Utils.InvariantCulture) }));
            int read = 0;
            int lim = 0;
            while ((read < count) && (!_eos))
            {
                lim = count - read;
                if (_pending == null)
                {
                    // The limit asked of the text stream is counted in characters, but read counts
                    // bytes after encoding, so a multibyte character can give more bytes than the
                    // limit; the bytes that do not fit are kept for the next Read.
                    string txt = _txtRdr.Read(lim);
                    // An empty or null string from the text stream is taken as end of stream.
                    if (string.IsNullOrEmpty(txt))
                    {
                        _eos = true;
                        break;
                    }
                    // Text is turned into bytes with the system default code page, and the text
                    // writer decodes the same way, so both sides agree.
                    _pending = System.Text.Encoding.Default.GetBytes(txt.ToCharArray());
                    _pendingIndex = 0;
                }
                int idx = offset + read;
                int n = Math.Min(lim, _pending.Length - _pendingIndex);
                for (int j = 0; j < n; j++) buffer[idx + j] = _pending[_pendingIndex + j];
                _pendingIndex += n;
                if (_pendingIndex == _pending.Length) _pending = null;
                _position += n;
                read += n;
            }
            return read;
        }

        public override void Close()
        {
            if (_txtRdr != null)
            {
                lock (_txtRdr)
                {
                    if (!_closed)
                    {
                        _txtRdr.Close();
                        System.Runtime.InteropServices.Marshal.FinalReleaseComObject(_txtRdr);
                        _txtRdr = null;
                        _closed = true;
                    }
                }
            }
        }

        public string Separator
        {
            get { return _txtRdr.Separator; }
            set { _txtRdr.Separator = value; }
        }

        public int TruncationLength
        {
            get { return _txtRdr.TruncationLength; }
        }
    }
}
