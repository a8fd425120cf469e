// Replacement for COMRegistration.LocalServer, sample code for hosting an out-of-process COM
// server that no registry serves: a small working version over the Win32 COM calls (ole32,
// oleaut32) and the per-user registry. These calls work on Windows only.
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using Microsoft.Win32;

namespace COMRegistration
{
    public sealed class LocalServer : IDisposable
    {
        const uint CLSCTX_LOCAL_SERVER = 4;
        const uint REGCLS_MULTIPLEUSE = 1;
        const int REGKIND_NONE = 2;

        static readonly ManualResetEvent shutdown = new(false);
        readonly List<uint> cookies = new();

        /// <summary>Writes the per-user registration of the class and, if the file exists, of its type library.</summary>
        public static void Register(Guid clsid, string exePath, string tlbPath)
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey($@"Software\Classes\CLSID\{clsid:B}"))
            {
                key.SetValue(null, Path.GetFileNameWithoutExtension(exePath));
                using RegistryKey server = key.CreateSubKey("LocalServer32");
                server.SetValue(null, $"\"{exePath}\"");
            }
            if (!Path.IsPathRooted(tlbPath))
                tlbPath = Path.Combine(Path.GetDirectoryName(exePath) ?? "", tlbPath);
            if (!File.Exists(tlbPath))
            {
                Trace.WriteLine($"Type library not found, not registered: {tlbPath}");
                return;
            }
            Marshal.ThrowExceptionForHR(LoadTypeLibEx(tlbPath, REGKIND_NONE, out ITypeLib typeLib));
            Marshal.ThrowExceptionForHR(RegisterTypeLibForUser(typeLib, tlbPath, null));
        }

        /// <summary>Removes what Register wrote.</summary>
        public static void Unregister(Guid clsid, string tlbPath)
        {
            Registry.CurrentUser.DeleteSubKeyTree($@"Software\Classes\CLSID\{clsid:B}", false);
            if (!File.Exists(tlbPath))
                return;
            Marshal.ThrowExceptionForHR(LoadTypeLibEx(tlbPath, REGKIND_NONE, out ITypeLib typeLib));
            typeLib.GetLibAttr(out IntPtr p);
            TYPELIBATTR attr = Marshal.PtrToStructure<TYPELIBATTR>(p);
            typeLib.ReleaseTLibAttr(p);
            UnRegisterTypeLibForUser(ref attr.guid, (ushort)attr.wMajorVerNum, (ushort)attr.wMinorVerNum, attr.lcid, attr.syskind);
        }

        /// <summary>Makes T available to COM clients, one new T per instance asked for, until Dispose.</summary>
        public void RegisterClass<T>(Guid clsid) where T : new()
        {
            Marshal.ThrowExceptionForHR(CoRegisterClassObject(ref clsid, new ClassFactory<T>(), CLSCTX_LOCAL_SERVER, REGCLS_MULTIPLEUSE, out uint cookie));
            cookies.Add(cookie);
        }

        /// <summary>Blocks until Shutdown is called.</summary>
        public void Run()
        {
            shutdown.WaitOne();
        }

        public static void Shutdown()
        {
            shutdown.Set();
        }

        public void Dispose()
        {
            foreach (uint cookie in cookies)
                CoRevokeClassObject(cookie);
            cookies.Clear();
        }

        [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown), Guid("00000001-0000-0000-C000-000000000046")]
        interface IClassFactory
        {
            [PreserveSig] int CreateInstance(IntPtr pUnkOuter, ref Guid riid, out IntPtr ppvObject);
            [PreserveSig] int LockServer(bool fLock);
        }

        [ComVisible(true)]
        sealed class ClassFactory<T> : IClassFactory where T : new()
        {
            public int CreateInstance(IntPtr pUnkOuter, ref Guid riid, out IntPtr ppvObject)
            {
                ppvObject = IntPtr.Zero;
                if (pUnkOuter != IntPtr.Zero)
                    return unchecked((int)0x80040110); // CLASS_E_NOAGGREGATION
                IntPtr unk = Marshal.GetIUnknownForObject(new T());
                try
                {
                    return Marshal.QueryInterface(unk, in riid, out ppvObject);
                }
                finally
                {
                    Marshal.Release(unk);
                }
            }

            public int LockServer(bool fLock) => 0;
        }

        [DllImport("ole32.dll")]
        static extern int CoRegisterClassObject(ref Guid rclsid, [MarshalAs(UnmanagedType.IUnknown)] object pUnk, uint dwClsContext, uint flags, out uint lpdwRegister);

        [DllImport("ole32.dll")]
        static extern int CoRevokeClassObject(uint dwRegister);

        [DllImport("oleaut32.dll", CharSet = CharSet.Unicode)]
        static extern int LoadTypeLibEx(string szFile, int regKind, out ITypeLib pptlib);

        [DllImport("oleaut32.dll", CharSet = CharSet.Unicode)]
        static extern int RegisterTypeLibForUser(ITypeLib ptlib, string szFullPath, string? szHelpDir);

        [DllImport("oleaut32.dll")]
        static extern int UnRegisterTypeLibForUser(ref Guid libID, ushort wMajorVerNum, ushort wMinorVerNum, int lcid, SYSKIND syskind);
    }
}
