using System;
using System.Runtime.InteropServices;

using GARRETRAStoredProcess;
using GARRETRA.BI.Utilities;

namespace GARRETRA.BI.StoredProcessService.IO
{
    /// <summary>
    /// This class encapsulates an object of type GARRETRAStoredProcess.TextStream
    /// for writing a text output stream.
    /// </summary>
    public class GARRETRATextWriterStream : IOStream
    {
        private TextStream _txtWrtr;

        private bool _closed = false;
        private System.Text.Decoder _decoder = System.Text.Encoding.Default.GetDecoder();

        [CLSCompliant(false)]
        public GARRETRATextWriterStream(TextStream txtwrtr)
        {
            _txtWrtr = txtwrtr;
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
            // Bytes are decoded with the system default code page before the text stream receives
            // them; Position still advances by the byte count. The decoder keeps the bytes of a
            // character split across two Write calls until the rest of it arrives.
            char[] chars = new char[_decoder.GetCharCount(buffer, offset, count)];
            string tmp = new string(chars, 0, _decoder.GetChars(buffer, offset, count, chars, 0));
            _txtWrtr.Write(tmp);
            _position += count;
        }

        public override void Close()
        {

            if (_txtWrtr != null)
            {
                // Close is run only once; the COM object is fully released and the reference
                // cleared.
                lock (_txtWrtr)
                {
                    if (!_closed)
                    {
                        _txtWrtr.Close();
                        System.Runtime.InteropServices.Marshal.FinalReleaseComObject(_txtWrtr);
                        _txtWrtr = null;
                        _closed = true;
                    }
                }
            }

        }

        public string Separator
        {
            get { return _txtWrtr.Separator; }
            set { _txtWrtr.Separator = value; }
        }

        public int TruncationLength
        {
            get { return _txtWrtr.TruncationLength; }
        }
    }
}
