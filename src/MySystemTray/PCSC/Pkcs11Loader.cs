using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Net.Pkcs11Interop.HighLevelAPI;

namespace MySystemTray.PCSC
{
    static class Pkcs11Loader
    {
        /// <summary>
        /// Pkcs11Interop loads PKCS#11 libraries through dlopen from "libdl", and Linux systems
        /// with glibc 2.34 or later may only have libdl.so.2. Runs once, before any library loads.
        /// </summary>
        [ModuleInitializer]
        internal static void MapLibdl()
        {
            if (!OperatingSystem.IsLinux())
                return;
            NativeLibrary.SetDllImportResolver(typeof(Pkcs11InteropFactories).Assembly, (name, assembly, path) =>
                name == "libdl" ? NativeLibrary.Load("libdl.so.2", assembly, path) : IntPtr.Zero);
        }
    }
}
