// Stand-in for the stored process server's stream cache (implements the GARRETRACache interfaces). Not
// that product: an in-memory buffer per stream, shared by the run and the client's reader or writer.
using System;
using System.Collections.Generic;
using System.Threading;
using GARRETRACache;

namespace StandIns
{
	internal sealed class CacheEntry
	{
		internal readonly string Uuid = Guid.NewGuid().ToString();
		internal readonly string Name;
		internal readonly bool Multipass;
		internal readonly List<KeyValuePair<string, string>> Properties = new List<KeyValuePair<string, string>>();
		private readonly List<byte> _data = new List<byte>();
		private readonly ManualResetEvent _complete = new ManualResetEvent(false);

		internal CacheEntry(string name, bool multipass)
		{
			Name = name;
			Multipass = multipass;
		}

		internal void Append(byte[] bytes)
		{
			lock (_data)
				_data.AddRange(bytes);
		}

		internal void SetProperty(string name, string value)
		{
			lock (Properties)
			{
				Properties.RemoveAll(p => p.Key == name);
				Properties.Add(new KeyValuePair<string, string>(name, value));
			}
		}

		internal void Complete()
		{
			_complete.Set();
		}

		internal bool IsComplete
		{
			get { return _complete.WaitOne(0); }
		}

		// False when cancelled first; looked at every 100 ms, as a server notices an abort between its steps.
		internal bool WaitComplete(WaitHandle cancelled)
		{
			while (!_complete.WaitOne(100))
			{
				if (cancelled.WaitOne(0))
					return false;
			}
			return true;
		}

		internal byte[] Slice(int position, int count)
		{
			lock (_data)
			{
				int n = Math.Max(0, Math.Min(count, _data.Count - position));
				return _data.GetRange(position, n).ToArray();
			}
		}

		internal int Length
		{
			get { lock (_data) return _data.Count; }
		}

		internal byte[] ToArray()
		{
			lock (_data)
				return _data.ToArray();
		}
	}

	internal sealed class CacheReaderImpl : CacheReader
	{
		private readonly CacheEntry _entry;
		private int _position;
		private bool _closed;

		internal CacheReaderImpl(CacheEntry entry)
		{
			_entry = entry;
		}

		public int Read(int numBytesRequested, out Array bytes)
		{
			if (_closed)
				throw new InvalidOperationException("The cache reader is closed.");
			bool complete = _entry.IsComplete;
			byte[] chunk = _entry.Slice(_position, numBytesRequested);
			_position += chunk.Length;
			bytes = chunk;
			if (chunk.Length == 0 && complete && numBytesRequested > 0)
				return -1;
			return chunk.Length;
		}

		public int Available()
		{
			return _entry.Length - _position;
		}

		public void Rewind()
		{
			if (!_entry.Multipass)
				throw new InvalidOperationException("Stream " + _entry.Name + " is not multipass.");
			_position = 0;
		}

		public string GetUUID()
		{
			return _entry.Uuid;
		}

		public void Close()
		{
			_closed = true;
		}
	}

	internal sealed class CacheWriterImpl : CacheWriter
	{
		private readonly CacheEntry _entry;

		internal CacheWriterImpl(CacheEntry entry)
		{
			_entry = entry;
		}

		public void Write(ref Array bytes)
		{
			if (_entry.IsComplete)
				throw new InvalidOperationException("The cache writer is closed.");
			_entry.Append((byte[])bytes);
		}

		public void SetProperty(string name, string value)
		{
			_entry.SetProperty(name, value);
		}

		public void Close()
		{
			_entry.Complete();
		}
	}

	internal sealed class CacheServiceImpl : CacheService
	{
		private readonly Dictionary<string, CacheEntry> _entries;

		internal CacheServiceImpl(Dictionary<string, CacheEntry> entries)
		{
			_entries = entries;
		}

		public void GetCacheProperties(string uuid, out Array names, out Array values)
		{
			CacheEntry entry;
			lock (_entries)
				entry = _entries[uuid];
			lock (entry.Properties)
			{
				names = entry.Properties.ConvertAll(p => p.Key).ToArray();
				values = entry.Properties.ConvertAll(p => p.Value).ToArray();
			}
		}
	}
}
