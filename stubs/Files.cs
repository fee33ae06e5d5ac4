// Stand-in for the servers' file services (implements the GARRETRA FileService, Fileref and TextStream
// and the GARRETRAStoredProcess BinaryStream interfaces). Not that product: works on this machine's
// file system.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using GARRETRA;
using GARRETRAStoredProcess;

namespace StandIns
{
	internal sealed class FileServiceImpl : FileService
	{
		private static int _filerefCount;

		public void ListFiles(string directory, FileServiceListFilesMode mode, ref Array options, out string directoryName,
			out Array names, out Array typeNames, out Array typeCategories, out Array sizes, out Array modTimes, out Array engines)
		{
			DirectoryInfo dir = new DirectoryInfo(directory);
			FileSystemInfo[] members = Com.Call(() => dir.GetFileSystemInfos());
			Array.Sort(members, (a, b) => string.CompareOrdinal(a.Name, b.Name));
			int n = members.Length;
			string[] memberNames = new string[n], types = new string[n], memberEngines = new string[n];
			FileServiceTypeCategory[] categories = new FileServiceTypeCategory[n];
			int[] memberSizes = new int[n];
			DateTime[] times = new DateTime[n];
			for (int i = 0; i < n; i++)
			{
				FileInfo file = members[i] as FileInfo;
				memberNames[i] = members[i].Name;
				types[i] = file == null ? "" : file.Extension.TrimStart('.');
				categories[i] = file == null ? FileServiceTypeCategory.fsInternalCategoryDirectory : FileServiceTypeCategory.fsInternalCategoryFile;
				memberSizes[i] = file == null ? 0 : (int)file.Length;
				times[i] = members[i].LastWriteTime;
				memberEngines[i] = "";
			}
			directoryName = dir.FullName;
			names = memberNames;
			typeNames = types;
			typeCategories = categories;
			sizes = memberSizes;
			modTimes = times;
			engines = memberEngines;
		}

		public void SplitName(string path, out string lastName, out string parentName)
		{
			string trimmed = path.Length > 1 ? path.TrimEnd('/') : path;
			lastName = Path.GetFileName(trimmed);
			parentName = Path.GetDirectoryName(trimmed) ?? "";
		}

		public void MakeDirectory(string parentName, string name)
		{
			string path = Path.Combine(parentName, name);
			if (Directory.Exists(path) || File.Exists(path))
				throw new COMException(path + " already exists.");
			Com.Call(() => Directory.CreateDirectory(path));
		}

		public void RenameFile(string oldName, string newName)
		{
			Com.Call(() =>
			{
				if (Directory.Exists(oldName))
					Directory.Move(oldName, newName);
				else
					File.Move(oldName, newName);
			});
		}

		public void DeleteFile(string name)
		{
			Com.Call(() =>
			{
				if (Directory.Exists(name))
					Directory.Delete(name);
				else if (File.Exists(name))
					File.Delete(name);
				else
					throw new FileNotFoundException(name);
			});
		}

		public Fileref AssignFileref(string name, string engine, string physicalName, string options, out string assignedName)
		{
			if (engine != "DISK")
				throw new COMException("Only the DISK engine is supported.");
			Match encoding = Regex.Match(options ?? "", @"encoding\s*=\s*""?([\w-]+)", RegexOptions.IgnoreCase);
			assignedName = name.Length > 0 ? name : "#LN" + System.Threading.Interlocked.Increment(ref _filerefCount).ToString("00000");
			return Com.Wrap<Fileref>(new FilerefImpl(physicalName,
				encoding.Success ? Com.Call(() => Encoding.GetEncoding(encoding.Groups[1].Value)) : new UTF8Encoding(false)));
		}
	}

	internal sealed class FilerefImpl : Fileref, IFileInfo_1_1
	{
		private readonly string _path;
		private readonly Encoding _encoding;
		private string _statusMessage = "";
		private int _statusValue;

		internal FilerefImpl(string path, Encoding encoding)
		{
			_path = path;
			_encoding = encoding;
		}

		public string StatusMessage
		{
			get { return _statusMessage; }
		}

		public int StatusValue
		{
			get { return _statusValue; }
		}

		public TextStream OpenTextStream(StreamOpenMode openMode, int truncationLength)
		{
			return Com.Wrap<TextStream>(new TextStreamImpl(Open(openMode), _encoding, truncationLength));
		}

		public BinaryStream OpenBinaryStream(StreamOpenMode openMode)
		{
			return Com.Wrap<BinaryStream>(new BinaryStreamImpl(Open(openMode), _encoding));
		}

		private FileStream Open(StreamOpenMode openMode)
		{
			try
			{
				return openMode == StreamOpenMode.StreamOpenModeForReading
					? new FileStream(_path, FileMode.Open, FileAccess.Read)
					: new FileStream(_path, FileMode.Create, FileAccess.Write);
			}
			catch (Exception e)
			{
				COMException failure = Com.Failure(e);
				_statusMessage = failure.Message;
				_statusValue = failure.ErrorCode;
				throw failure;
			}
		}
	}

	internal sealed class TextStreamImpl : TextStream
	{
		private readonly FileStream _file;
		private readonly StreamReader _reader;
		private readonly StreamWriter _writer;
		private readonly int _truncationLength;
		private string _separator = "\n";
		private int _lineNumber;

		internal TextStreamImpl(FileStream file, Encoding encoding, int truncationLength)
		{
			_file = file;
			_truncationLength = truncationLength;
			if (file.CanRead)
				_reader = new StreamReader(file, encoding);
			else
				_writer = new StreamWriter(file, encoding);
		}

		public string Separator
		{
			get { return _separator; }
			set { _separator = value; }
		}

		public int TruncationLength
		{
			get { return _truncationLength; }
		}

		public string Read(int numCharsRequested)
		{
			char[] buffer = new char[numCharsRequested];
			int n = Reader.ReadBlock(buffer, 0, numCharsRequested);
			return new string(buffer, 0, n);
		}

		public void ReadLines(int numLinesRequested, out Array lineNumbers, out Array lines)
		{
			List<int> numbers = new List<int>();
			List<string> text = new List<string>();
			string line;
			while (text.Count < numLinesRequested && (line = ReadLine()) != null)
			{
				if (_separator == "\n" && line.EndsWith("\r"))
					line = line.Substring(0, line.Length - 1);
				text.Add(line.Length > _truncationLength ? line.Substring(0, _truncationLength) : line);
				numbers.Add(++_lineNumber);
			}
			lineNumbers = numbers.ToArray();
			lines = text.ToArray();
		}

		private string ReadLine()
		{
			StringBuilder line = new StringBuilder();
			int c;
			while ((c = Reader.Read()) != -1)
			{
				line.Append((char)c);
				if (_separator.Length > 0 && line.Length >= _separator.Length &&
					line.ToString(line.Length - _separator.Length, _separator.Length) == _separator)
					return line.ToString(0, line.Length - _separator.Length);
			}
			return line.Length == 0 ? null : line.ToString();
		}

		public void Write(string text)
		{
			if (_writer == null)
				throw new InvalidOperationException("The stream is open for reading.");
			_writer.Write(text);
		}

		public void Close()
		{
			if (_writer != null)
				_writer.Dispose();
			if (_reader != null)
				_reader.Dispose();
			_file.Dispose();
		}

		private StreamReader Reader
		{
			get
			{
				if (_reader == null)
					throw new InvalidOperationException("The stream is open for writing.");
				return _reader;
			}
		}
	}

	internal sealed class BinaryStreamImpl : BinaryStream
	{
		private readonly FileStream _file;
		private readonly Encoding _encoding;

		internal BinaryStreamImpl(FileStream file, Encoding encoding)
		{
			_file = file;
			_encoding = encoding;
		}

		public void Read(int numBytesRequested, out Array bytes)
		{
			byte[] buffer = new byte[numBytesRequested];
			int n = _file.Read(buffer, 0, numBytesRequested);
			Array.Resize(ref buffer, n);
			bytes = buffer;
		}

		public void Write(ref Array bytes)
		{
			byte[] b = (byte[])bytes;
			_file.Write(b, 0, b.Length);
		}

		public void Close()
		{
			_file.Dispose();
		}

		public string CallerEncoding
		{
			get { return Encoding.Default.WebName; }
		}

		public string StreamEncoding
		{
			get { return _encoding.WebName; }
		}
	}
}
