// Stand-in for the stored process server's stream cache (namespace GARRETRACache). Not that product:
// COM interfaces whose objects are implemented in StandIns (Cache.cs).
using System;
using System.Runtime.InteropServices;
using StandIns;

namespace GARRETRACache
{
	[ComImport, Guid("525DA644-66F9-4774-B023-B59A03023CD3"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	public interface CacheReader
	{
		int Read(int numBytesRequested,
			[MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(PassThrough))] out Array bytes);
		int Available();
		void Rewind();
		string GetUUID();
		void Close();
	}

	[ComImport, Guid("74DE94A4-BE23-4614-B7B7-679037F28E01"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	public interface CacheWriter
	{
		void Write([MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(PassThrough))] ref Array bytes);
		void SetProperty(string name, string value);
		void Close();
	}

	[ComImport, Guid("FA0008F3-8C0E-44D0-B217-0082C419543C"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	public interface CacheService
	{
		void GetCacheProperties(string uuid,
			[MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(PassThrough))] out Array names,
			[MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(PassThrough))] out Array values);
	}
}
