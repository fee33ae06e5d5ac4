// Stand-in for the stored process server (implements the GARRETRAStoredProcess server and context
// interfaces). Not that product: runs the program model of ProgramRun on this machine, with input and
// output streams, sessions, archive packages and the log (see README).
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Runtime.InteropServices;
using System.Threading;
using GARRETRACache;
using GARRETRAStoredProcess;

namespace StandIns
{
	internal sealed class StoredProcessServerImpl : StoredProcessServer, IStoredProcessServer
	{
		internal readonly string RepositoryFolder;
		internal readonly WorkspaceImpl Workspace;
		internal readonly Dictionary<string, Dictionary<string, string>> Sessions = new Dictionary<string, Dictionary<string, string>>();
		internal readonly Dictionary<string, CacheEntry> Caches = new Dictionary<string, CacheEntry>();

		internal StoredProcessServerImpl(string repositoryFolder)
		{
			RepositoryFolder = repositoryFolder;
			Workspace = new WorkspaceImpl(repositoryFolder);
		}

		public object ServerWorkSpace
		{
			get { return Com.Wrap<GARRETRA.Workspace>(Workspace); }
		}

		public CacheService CacheService
		{
			get { return Com.Wrap<CacheService>(new CacheServiceImpl(Caches)); }
		}

		public object CreateContext(string directory, string file, ref Array names, ref Array values, string sessionId)
		{
			if (!string.IsNullOrEmpty(sessionId))
			{
				lock (Sessions)
				{
					if (!Sessions.ContainsKey(sessionId))
						throw new COMException("Unknown session " + sessionId);
				}
			}
			List<KeyValuePair<string, string>> pairs = new List<KeyValuePair<string, string>>();
			for (int i = 0; i < names.Length; i++)
				pairs.Add(new KeyValuePair<string, string>((string)names.GetValue(i), (string)values.GetValue(i)));
			return Com.Wrap<StoredProcessContext>(new StoredProcessContextImpl(this, directory, file, pairs, sessionId));
		}
	}

	internal sealed class StoredProcessContextImpl : StoredProcessContext, IStoredProcessContext
	{
		private readonly StoredProcessServerImpl _server;
		private readonly string _directory, _file, _sessionId;
		private readonly bool _inSession;
		private readonly List<KeyValuePair<string, string>> _pairs;
		private readonly List<CacheEntry> _inputs = new List<CacheEntry>();
		private readonly List<CacheEntry> _outputs = new List<CacheEntry>();
		private readonly ManualResetEvent _aborted = new ManualResetEvent(false);
		private ProgramRun _run;

		internal StoredProcessContextImpl(StoredProcessServerImpl server, string directory, string file, List<KeyValuePair<string, string>> pairs, string sessionId)
		{
			_server = server;
			_directory = directory;
			_file = file;
			_pairs = pairs;
			_inSession = !string.IsNullOrEmpty(sessionId);
			_sessionId = _inSession ? sessionId : Guid.NewGuid().ToString("N").ToUpperInvariant();
			_run = NewRun(new Dictionary<string, string>());
		}

		public string SessionID
		{
			get { return _sessionId; }
		}

		public object Workspace
		{
			get { return Com.Wrap<GARRETRA.Workspace>(_server.Workspace); }
		}

		public int GARRETRAConditionCode
		{
			get { return _run.ConditionCode; }
		}

		public CacheReader CreateStreamReader(string name, string scheme)
		{
			return Com.Wrap<CacheReader>(new CacheReaderImpl(AddStream(_outputs, name, scheme)));
		}

		public CacheWriter CreateStreamWriter(string name, string scheme)
		{
			return Com.Wrap<CacheWriter>(new CacheWriterImpl(AddStream(_inputs, name, scheme)));
		}

		private CacheEntry AddStream(List<CacheEntry> streams, string name, string scheme)
		{
			CacheEntry entry = new CacheEntry(name, scheme == "multipass");
			lock (_server.Caches)
				_server.Caches.Add(entry.Uuid, entry);
			streams.Add(entry);
			return entry;
		}

		private ProgramRun NewRun(Dictionary<string, string> start)
		{
			ProgramRun run = new ProgramRun(start);
			foreach (KeyValuePair<string, string> p in _pairs)
				run.Set(p.Key, p.Value);
			return run;
		}

		public void Execute(out string newSessionId)
		{
			newSessionId = Com.Call(() => Run());
		}

		private string Run()
		{
			try
			{
				Dictionary<string, string> start = new Dictionary<string, string>();
				if (_inSession)
				{
					lock (_server.Sessions)
						start = new Dictionary<string, string>(_server.Sessions[_sessionId]);
				}
				_run = NewRun(start);
				List<KeyValuePair<string, string>> headers = new List<KeyValuePair<string, string>>();
				foreach (CacheEntry input in _inputs)
				{
					if (!input.WaitComplete(_aborted))
						throw new OperationCanceledException("The run was aborted.");
					_run.Set(input.Name, Encoding.UTF8.GetString(input.ToArray()));
					lock (input.Properties)
						headers.AddRange(input.Properties.FindAll(p => p.Key.StartsWith("HTTP:", StringComparison.OrdinalIgnoreCase)));
				}
				_run.Run(ProgramRun.Locate(_server.RepositoryFolder, _directory, _file), _aborted);
				if (string.Equals(_run.Get("_RESULT"), "PACKAGE_TO_ARCHIVE", StringComparison.OrdinalIgnoreCase))
				{
					string path = _run.Get("_ARCHIVE_PATH") == "TEMPFILE" ? Path.GetTempFileName() : _run.Get("_ARCHIVE_PATH") + _run.Get("_ARCHIVE_NAME");
					File.WriteAllText(path, _run.Output);
					_run.Set("_ARCHIVE_FULLPATH", path);
				}
				foreach (CacheEntry output in _outputs)
				{
					foreach (KeyValuePair<string, string> h in headers)
						output.SetProperty(h.Key, h.Value);
					output.Append(Encoding.UTF8.GetBytes(_run.Output));
				}
				if (_inSession || !string.IsNullOrEmpty(_run.Get("_SESSION_TIMEOUT")))
				{
					lock (_server.Sessions)
						_server.Sessions[_sessionId] = _run.Variables;
					if (!_inSession)
						return _sessionId;
				}
				return "";
			}
			finally
			{
				foreach (CacheEntry output in _outputs)
					output.Complete();
			}
		}

		// Takes effect 100 ms later, as a server notices an abort between its own steps.
		public void Abort()
		{
			ThreadPool.QueueUserWorkItem(delegate
			{
				Thread.Sleep(100);
				_aborted.Set();
			});
		}

		public void Close()
		{
			_aborted.Set();
			lock (_server.Caches)
			{
				foreach (CacheEntry e in _inputs)
					_server.Caches.Remove(e.Uuid);
				foreach (CacheEntry e in _outputs)
					_server.Caches.Remove(e.Uuid);
			}
		}

		public void GetOutputParameters(ref Array names, out Array values)
		{
			string[] result = new string[names.Length];
			for (int i = 0; i < names.Length; i++)
				result[i] = _run.Get((string)names.GetValue(i)) ?? "";
			values = result;
		}

		public void GetGarretraLog(int numLinesRequested, out Array carriageControls, out Array lineTypes, out Array lines)
		{
			LogLines.Take(_run.Log, numLinesRequested, false, out carriageControls, out lineTypes, out lines);
		}
	}

	internal static class LogLines
	{
		internal static void Take(List<string> log, int max, bool flush, out Array carriageControls, out Array lineTypes, out Array lines)
		{
			string[] text;
			lock (log)
			{
				text = log.GetRange(0, Math.Max(0, Math.Min(max, log.Count))).ToArray();
				if (flush)
					log.RemoveRange(0, text.Length);
			}
			StoredProcessContextCarriageControl[] cc = new StoredProcessContextCarriageControl[text.Length];
			StoredProcessContextLineType[] types = new StoredProcessContextLineType[text.Length];
			for (int i = 0; i < text.Length; i++)
			{
				cc[i] = StoredProcessContextCarriageControl.SPCCC_INTERNAL;
				types[i] = StoredProcessContextLineType.SPCT_LTSOURCE;
			}
			carriageControls = cc;
			lineTypes = types;
			lines = text;
		}
	}
}
