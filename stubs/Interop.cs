// Stand-in plumbing, not part of any product: makes the server stand-ins real in-process COM objects,
// as the servers' own objects are, so the library can release them with Marshal.ReleaseComObject.
using System;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Proxies;

namespace StandIns
{
	internal sealed class PassThrough : ICustomMarshaler
	{
		static readonly PassThrough _instance = new PassThrough();

		public static ICustomMarshaler GetInstance(string cookie)
		{
			return _instance;
		}

		public IntPtr MarshalManagedToNative(object managedObj)
		{
			return managedObj == null ? IntPtr.Zero : GCHandle.ToIntPtr(GCHandle.Alloc(managedObj));
		}

		public object MarshalNativeToManaged(IntPtr pNativeData)
		{
			if (pNativeData == IntPtr.Zero)
				return null;
			GCHandle handle = GCHandle.FromIntPtr(pNativeData);
			object target = handle.Target;
			handle.Free();
			return target;
		}

		public void CleanUpNativeData(IntPtr pNativeData)
		{
		}

		public void CleanUpManagedData(object managedObj)
		{
		}

		public int GetNativeDataSize()
		{
			return -1;
		}
	}

	[ComImport, Guid("6B1F3C52-8E0A-4D7B-9C51-2A3E4F5D6C70")]
	internal class ComObject
	{
	}

	internal static class Com
	{
		// At exit Mono finalizes what is left in no set order, so a finalizer that still calls a
		// wrapper (the library's ExecutionContext releases the server objects when Dispose was never
		// called) could meet one whose interfaces are already released, and Mono then aborts where
		// .NET would throw. Both parts are needed: runs nobody holds are finalized while the wrappers
		// still live, and a wrapper is never finalized by Mono itself (its stack scan can keep a dead
		// run reachable past the collection), so it is released only when the library releases it.
		static Com()
		{
			AppDomain.CurrentDomain.ProcessExit += delegate
			{
				GC.Collect();
				GC.WaitForPendingFinalizers();
			};
		}

		internal static T Wrap<T>(object impl) where T : class
		{
			IntPtr p = Marshal.GetComInterfaceForObject(impl, typeof(T));
			try
			{
				T wrapper = (T)Marshal.GetTypedObjectForIUnknown(p, typeof(ComObject));
				// Under Mono the wrapper is a transparent proxy over the object that holds the interfaces.
				if (RemotingServices.IsTransparentProxy(wrapper))
				{
					RealProxy proxy = RemotingServices.GetRealProxy(wrapper);
					GC.SuppressFinalize(proxy.GetType().GetField("com_object", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(proxy));
				}
				return wrapper;
			}
			finally
			{
				Marshal.Release(p);
			}
		}

		internal static T Call<T>(Func<T> call)
		{
			try
			{
				return call();
			}
			catch (Exception e) when (!(e is COMException || e is System.Threading.ThreadAbortException))
			{
				throw Failure(e);
			}
		}

		internal static COMException Failure(Exception e)
		{
			return new COMException(e.Message, unchecked((int)0x80040000) | (e.HResult & 0xFFFF));
		}

		internal static void Call(Action call)
		{
			Call<object>(() => { call(); return null; });
		}
	}
}
