// Stand-in for the server objects of namespace GARRETRA (workspace, language service, stored process
// service, utilities, result packages, files). Not that product: COM interfaces whose objects are
// implemented in StandIns (Workspace.cs, Files.cs) over this machine.
using System;
using System.Runtime.InteropServices;
using StandIns;

namespace GARRETRA
{
	[ComImport, Guid("4FCA61F1-6A41-48D3-A8EB-52A58CB80CA9"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	public interface Workspace
	{
		LanguageService LanguageService { [return: MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(PassThrough))] get; }
		Utilities Utilities { [return: MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(PassThrough))] get; }
		string UniqueIdentifier { get; }
		[return: MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(PassThrough))]
		object GetNewWorkspace();
	}

	[ComImport, Guid("48C558D7-427A-4C81-94A0-F843228BE693"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	public interface Workspace_1_2
	{
		FileService FileService { [return: MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(PassThrough))] get; }
		Utilities Utilities { [return: MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(PassThrough))] get; }
		string UniqueIdentifier { get; }
		void Close();
	}

	[ComImport, Guid("2B317C2A-B242-4CB7-BDE9-6822E3B4D9A9"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	public interface LanguageService
	{
		StoredProcessService StoredProcessService { [return: MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(PassThrough))] get; }
		void Cancel();
		void FlushLogLines(int numLinesRequested,
			[MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(PassThrough))] out Array carriageControls,
			[MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(PassThrough))] out Array lineTypes,
			[MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(PassThrough))] out Array lines);
	}

	[ComImport, Guid("21A49BDD-F2E7-4A67-AD40-B21266E2BF1B"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	public interface StoredProcessService
	{
		string Repository { set; }
		string ResultPackageArchivePath { set; }
		void Execute(string name, string parameters);
		void ExecuteWithResults(string name, string parameters,
			[MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(PassThrough))] out ResultPackage resultPackage);
	}

	[ComImport, Guid("C4407454-9C25-462B-8A14-2C4F19C58178"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	public interface StoredProcessService_1_1
	{
		string Repository { set; }
		string ResultPackageArchivePath { set; }
		void ExecuteNameValue(string name,
			[MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(PassThrough))] ref Array parameters);
		void ExecuteNameValueWithResults(string name,
			[MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(PassThrough))] ref Array parameters,
			[MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(PassThrough))] out ResultPackage resultPackage);
	}

	[ComImport, Guid("638E06A8-F12C-4DDE-893B-DF95475EAAEE"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	public interface Utilities
	{
		ResultPackageService ResultPackageService { [return: MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(PassThrough))] get; }
		HostSystem HostSystem { [return: MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(PassThrough))] get; }
	}

	[ComImport, Guid("E846A385-5E87-4287-B6B0-A377E54BC532"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	public interface HostSystem
	{
		void GetInfo(
			[MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(PassThrough))] out Array info,
			[MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(PassThrough))] out Array citation);
	}

	[ComImport, Guid("F127D6F5-E4A0-4867-A8FD-EC167B5AB8FB"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	public interface ResultPackageService
	{
		[return: MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(PassThrough))]
		ResultPackage BrowseResultPackage(string type, string path,
			[MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(PassThrough))] ref Array keywords);
	}

	[ComImport, Guid("A140E295-BB96-4C9A-9391-D20C14E1BBA3"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	public interface ResultPackage
	{
		void Close();
	}

	[ComImport, Guid("268E35E8-538D-4141-9901-835B701924F3"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	public interface FileService
	{
		void ListFiles(string directory, FileServiceListFilesMode mode,
			[MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(PassThrough))] ref Array options,
			out string directoryName,
			[MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(PassThrough))] out Array names,
			[MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(PassThrough))] out Array typeNames,
			[MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(PassThrough))] out Array typeCategories,
			[MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(PassThrough))] out Array sizes,
			[MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(PassThrough))] out Array modTimes,
			[MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(PassThrough))] out Array engines);
		void SplitName(string path, out string lastName, out string parentName);
		void MakeDirectory(string parentName, string name);
		void RenameFile(string oldName, string newName);
		void DeleteFile(string name);
		[return: MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(PassThrough))]
		Fileref AssignFileref(string name, string engine, string physicalName, string options, out string assignedName);
	}

	[ComImport, Guid("427DABEC-ABDD-4F9F-B9E5-E9B79DEFBA25"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	public interface Fileref
	{
		[return: MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(PassThrough))]
		TextStream OpenTextStream(StreamOpenMode openMode, int truncationLength);
		[return: MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(PassThrough))]
		GARRETRAStoredProcess.BinaryStream OpenBinaryStream(StreamOpenMode openMode);
	}

	[ComImport, Guid("455EF6B5-6658-4472-B7A2-4F7F9F3D0746"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	public interface IFileInfo_1_1
	{
		string StatusMessage { get; }
		int StatusValue { get; }
	}

	[ComImport, Guid("87ACCA0E-465B-4033-ACFB-5B2018C12BE8"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	public interface TextStream
	{
		string Separator { get; set; }
		int TruncationLength { get; }
		string Read(int numCharsRequested);
		void ReadLines(int numLinesRequested,
			[MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(PassThrough))] out Array lineNumbers,
			[MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(PassThrough))] out Array lines);
		void Write(string text);
		void Close();
	}

	public enum StreamOpenMode
	{
		StreamOpenModeForReading,
		StreamOpenModeForWriting
	}

	public enum FileServiceListFilesMode
	{
		fsListFilesModeInfoString
	}

	public enum FileServiceTypeCategory
	{
		fsInternalCategoryDirectory,
		fsInternalCategoryFile
	}
}
