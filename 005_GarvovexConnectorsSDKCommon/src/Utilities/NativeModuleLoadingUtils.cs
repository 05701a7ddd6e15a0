/*
 * Declares P/Invoke bindings to Windows kernel32 loader functions: loading and freeing a native
 * module, finding an exported function's address, reading and setting the DLL search directory,
 * and reading the last error code.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace Garvovex.Connectors.SDK.Common.Utilities
{
    public class NativeModuleLoadingUtils
    {
        [DllImport("kernel32.dll")]
        public static extern IntPtr LoadLibrary(string dllToLoad);

        [DllImport("kernel32.dll")]
        public static extern IntPtr GetProcAddress(IntPtr hModule, string procedureName);

        [DllImport("kernel32.dll")]
        public static extern bool FreeLibrary(IntPtr hModule);

        [DllImport("kernel32.dll")]
        public static extern uint GetDllDirectory(uint nBufferLength, [Out, MarshalAs(UnmanagedType.LPStr)] StringBuilder lpBuffer);

        [DllImport("kernel32.dll")]
        public static extern IntPtr SetDllDirectory(string additionalSearchPath);

        [DllImport("kernel32.dll")]
        public static extern UInt32 GetLastError();
    }
}
