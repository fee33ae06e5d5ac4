// Stand-in for the workspace server and its services (implements the GARRETRA workspace, language
// service, stored process service, utilities and result package interfaces). Not that product: runs
// the program model of ProgramRun on this machine (see README).
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using GARRETRA;

namespace StandIns
{
	internal sealed class WorkspaceImpl : Workspace, Workspace_1_2
	{
		private readonly string _repositoryFolder;
		private readonly bool _olderService;
		private readonly string _uuid = Guid.NewGuid().ToString().ToUpperInvariant();
		private readonly LanguageServiceImpl _languageService;
		private bool _closed;

		// An older server (olderService) offers only StoredProcessService, not StoredProcessService_1_1.
		internal WorkspaceImpl(string repositoryFolder, bool olderService = false)
		{
			_repositoryFolder = repositoryFolder;
			_olderService = olderService;
			_languageService = new LanguageServiceImpl(repositoryFolder, olderService);
		}

		public LanguageService LanguageService
		{
			get { return Com.Wrap<LanguageService>(Open(_languageService)); }
		}

		public Utilities Utilities
		{
			get { return Com.Wrap<Utilities>(Open(new UtilitiesImpl())); }
		}

		public FileService FileService
		{
			get { return Com.Wrap<FileService>(Open(new FileServiceImpl())); }
		}

		public string UniqueIdentifier
		{
			get { return _uuid; }
		}

		public object GetNewWorkspace()
		{
			return Com.Wrap<Workspace>(Open(new WorkspaceImpl(_repositoryFolder, _olderService)));
		}

		public void Close()
		{
			_closed = true;
			_languageService.Cancel();
		}

		private T Open<T>(T service)
		{
			if (_closed)
				throw new COMException("Workspace " + _uuid + " is closed.");
			return service;
		}
	}

	internal sealed class LanguageServiceImpl : LanguageService
	{
		private readonly string _repositoryFolder;
		private readonly List<string> _log = new List<string>();
		private readonly ManualResetEvent _cancelled = new ManualResetEvent(false);
		private int _runs;
		private readonly StoredProcessServiceImpl _storedProcessService;

		internal LanguageServiceImpl(string repositoryFolder, bool olderService)
		{
			_repositoryFolder = repositoryFolder;
			_storedProcessService = olderService ? new StoredProcessServiceImpl(this) : new StoredProcessServiceImpl_1_1(this);
		}

		public StoredProcessService StoredProcessService
		{
			get { return Com.Wrap<StoredProcessService>(_storedProcessService); }
		}

		// Takes effect 100 ms later, and only on the run that was going when it was asked.
		public void Cancel()
		{
			int run;
			lock (_cancelled)
				run = _runs;
			ThreadPool.QueueUserWorkItem(delegate
			{
				Thread.Sleep(100);
				lock (_cancelled)
				{
					if (run == _runs)
						_cancelled.Set();
				}
			});
		}

		public void FlushLogLines(int numLinesRequested, out Array carriageControls, out Array lineTypes, out Array lines)
		{
			LogLines.Take(_log, numLinesRequested, true, out carriageControls, out lineTypes, out lines);
		}

		internal ProgramRun Run(string directory, string file, List<KeyValuePair<string, string>> pairs)
		{
			lock (_cancelled)
			{
				_runs++;
				_cancelled.Reset();
			}
			ProgramRun run = new ProgramRun(new Dictionary<string, string>());
			foreach (KeyValuePair<string, string> p in pairs)
				run.Set(p.Key, p.Value);
			try
			{
				run.Run(ProgramRun.Locate(_repositoryFolder, directory, file), _cancelled);
			}
			finally
			{
				lock (_log)
					_log.AddRange(run.Log);
			}
			return run;
		}
	}

	internal class StoredProcessServiceImpl : StoredProcessService
	{
		private readonly LanguageServiceImpl _languageService;
		private string _directory = "";
		private string _archivePath;

		internal StoredProcessServiceImpl(LanguageServiceImpl languageService)
		{
			_languageService = languageService;
		}

		public string Repository
		{
			set
			{
				if (value == null || !value.StartsWith("file:"))
					throw new COMException("Repository must be file:<directory>.");
				_directory = value.Substring("file:".Length);
			}
		}

		public string ResultPackageArchivePath
		{
			set { _archivePath = value; }
		}

		public void Execute(string name, string parameters)
		{
			Run(name, ParsePairs(parameters));
		}

		public void ExecuteWithResults(string name, string parameters, out ResultPackage resultPackage)
		{
			resultPackage = Com.Wrap<ResultPackage>(new ResultPackageImpl(Run(name, ParsePairs(parameters)).Output));
		}

		protected ProgramRun Run(string name, List<KeyValuePair<string, string>> pairs)
		{
			ProgramRun run = Com.Call(() => _languageService.Run(_directory, name, pairs));
			if (!string.IsNullOrEmpty(_archivePath))
				File.WriteAllText(_archivePath, run.Output);
			return run;
		}

		// "name=value name2=value2": a word that does not start with a name and "=" goes on the value before it.
		private static List<KeyValuePair<string, string>> ParsePairs(string parameters)
		{
			List<KeyValuePair<string, string>> pairs = new List<KeyValuePair<string, string>>();
			foreach (string word in (parameters ?? "").Split(' '))
			{
				Match pair = Regex.Match(word, "^([A-Za-z_][A-Za-z0-9_]*)=(.*)$");
				if (pair.Success)
					pairs.Add(new KeyValuePair<string, string>(pair.Groups[1].Value, pair.Groups[2].Value));
				else if (pairs.Count > 0)
					pairs[pairs.Count - 1] = new KeyValuePair<string, string>(pairs[pairs.Count - 1].Key, pairs[pairs.Count - 1].Value + " " + word);
			}
			return pairs;
		}
	}

	internal sealed class StoredProcessServiceImpl_1_1 : StoredProcessServiceImpl, StoredProcessService_1_1
	{
		internal StoredProcessServiceImpl_1_1(LanguageServiceImpl languageService)
			: base(languageService)
		{
		}

		public void ExecuteNameValue(string name, ref Array parameters)
		{
			Run(name, Pairs(parameters));
		}

		public void ExecuteNameValueWithResults(string name, ref Array parameters, out ResultPackage resultPackage)
		{
			resultPackage = Com.Wrap<ResultPackage>(new ResultPackageImpl(Run(name, Pairs(parameters)).Output));
		}

		private static List<KeyValuePair<string, string>> Pairs(Array parameters)
		{
			List<KeyValuePair<string, string>> pairs = new List<KeyValuePair<string, string>>();
			for (int i = 0; i < parameters.GetLength(0); i++)
				pairs.Add(new KeyValuePair<string, string>((string)parameters.GetValue(i, 0), (string)parameters.GetValue(i, 1)));
			return pairs;
		}
	}

	internal sealed class UtilitiesImpl : Utilities
	{
		public ResultPackageService ResultPackageService
		{
			get { return Com.Wrap<ResultPackageService>(new ResultPackageServiceImpl()); }
		}

		public HostSystem HostSystem
		{
			get { return Com.Wrap<HostSystem>(new HostSystemImpl()); }
		}
	}

	internal sealed class HostSystemImpl : HostSystem
	{
		public void GetInfo(out Array info, out Array citation)
		{
			info = new string[]
			{
				Environment.MachineName,
				Environment.Version.ToString(),
				Environment.OSVersion.Platform.ToString(),
				Environment.ProcessorCount.ToString(),
				Environment.OSVersion.VersionString
			};
			citation = new string[] { "HostName", "Version", "OSName", "Processors", "OSVersion" };
		}
	}

	internal sealed class ResultPackageServiceImpl : ResultPackageService
	{
		public ResultPackage BrowseResultPackage(string type, string path, ref Array keywords)
		{
			if (type != "ARCHIVE")
				throw new COMException("Only ARCHIVE packages can be browsed.");
			return Com.Wrap<ResultPackage>(new ResultPackageImpl(Com.Call(() => File.ReadAllText(path))));
		}
	}

	internal sealed class ResultPackageImpl : ResultPackage
	{
		private string _content;

		internal ResultPackageImpl(string content)
		{
			_content = content;
		}

		public void Close()
		{
			if (_content == null)
				throw new InvalidOperationException("The package is closed.");
			_content = null;
		}
	}
}
