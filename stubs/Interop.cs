// Stand-in plumbing, not part of any product: makes the server stand-ins real in-process COM objects,
// as the servers' own objects are, so the library can release them with Marshal.ReleaseComObject.
using System;
using System.Runtime.InteropServices;

namespace StandIns
{
    /// <summary>
    /// Hands a managed object across a COM call as a GCHandle, so arrays and objects arrive as they were sent.
    /// </summary>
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
        /// <summary>
        /// Wraps an implementation as a fresh COM object seen through interface T.
        /// </summary>
        internal static T Wrap<T>(object impl) where T : class
        {
            IntPtr p = Marshal.GetComInterfaceForObject(impl, typeof(T));
            try
            {
                return (T)Marshal.GetTypedObjectForIUnknown(p, typeof(ComObject));
            }
            finally
            {
                Marshal.Release(p);
            }
        }

        /// <summary>
        /// Runs a server call; a failure reaches the caller as a COMException, as from a server.
        /// </summary>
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

        /// <summary>
        /// A server's error for a failure: an HRESULT of the interface facility, so the caller sees a COMException.
        /// </summary>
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
