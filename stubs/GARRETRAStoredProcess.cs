// Stand-in for the stored process server's objects (namespace GARRETRAStoredProcess). Not that
// product: COM interfaces whose objects are implemented in StandIns (StoredProcessServer.cs, Files.cs).
using System;
using System.Runtime.InteropServices;
using StandIns;

namespace GARRETRAStoredProcess
{
	[ComImport, Guid("D0962573-1F83-44D4-9D1E-C5281F9DCCE6"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	public interface StoredProcessServer
	{
		object ServerWorkSpace { [return: MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(PassThrough))] get; }
		[return: MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(PassThrough))]
		object CreateContext(string directory, string file,
			[MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(PassThrough))] ref Array names,
			[MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(PassThrough))] ref Array values,
			string sessionId);
	}

	[ComImport, Guid("A7711726-8AE7-4484-8245-48C793D5794E"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	public interface IStoredProcessServer
	{
		GARRETRACache.CacheService CacheService { [return: MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(PassThrough))] get; }
	}

	[ComImport, Guid("78854301-1B33-4C82-BAC8-94635F5B749B"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	public interface StoredProcessContext
	{
		string SessionID { get; }
		object Workspace { [return: MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(PassThrough))] get; }
		void Execute(out string newSessionId);
		void Abort();
		void Close();
		void GetOutputParameters(
			[MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(PassThrough))] ref Array names,
			[MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(PassThrough))] out Array values);
		void GetGarretraLog(int numLinesRequested,
			[MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(PassThrough))] out Array carriageControls,
			[MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(PassThrough))] out Array lineTypes,
			[MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(PassThrough))] out Array lines);
		[return: MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(PassThrough))]
		GARRETRACache.CacheReader CreateStreamReader(string name, string scheme);
		[return: MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(PassThrough))]
		GARRETRACache.CacheWriter CreateStreamWriter(string name, string scheme);
	}

	[ComImport, Guid("B787778A-E3FA-4919-B791-B5948981D2D8"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	public interface IStoredProcessContext
	{
		int GARRETRAConditionCode { get; }
	}

	[ComImport, Guid("09327F2F-8A0B-4B08-9083-EA2A1AF6AF95"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	public interface BinaryStream
	{
		void Read(int numBytesRequested,
			[MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(PassThrough))] out Array bytes);
		void Write([MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(PassThrough))] ref Array bytes);
		void Close();
		string CallerEncoding { get; }
		string StreamEncoding { get; }
	}

	public enum StoredProcessContextCarriageControl
	{
		SPCCC_INTERNAL,
		SPCCC_POST_EJECT,
		SPCCC_POST_OVERPRINT,
		SPCCC_POST_SINGLE,
		SPCCC_POST_DOUBLE
	}

	public enum StoredProcessContextLineType
	{
		SPCT_LTNONE,
		SPCT_LTOTHER,
		SPCT_LTWARNING,
		SPCT_LTMLOGIC,
		SPCT_LTMPRINTNEST,
		SPCT_LTSOURCE,
		SPCT_LTUSER,
		SPCT_LTJOBMSG,
		SPCT_LTNOTE_BANNER,
		SPCT_LTCMPLXWARN
	}
}
