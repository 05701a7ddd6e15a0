using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;

namespace Garvovex.Connectors.SAP
{
    /// <summary>
    /// Finds the process that started this one: from /proc where the system has it, else from the process's
    /// basic information on Windows.
    /// </summary>
    public static class ParentProcessUtilities
    {
        [StructLayout(LayoutKind.Sequential)]
        private struct ProcessBasicInformation
        {
            public IntPtr Reserved1;
            public IntPtr PebBaseAddress;
            public IntPtr Reserved2_0;
            public IntPtr Reserved2_1;
            public IntPtr UniqueProcessId;
            public IntPtr InheritedFromUniqueProcessId;
        }

        [DllImport("ntdll.dll")]
        private static extern int NtQueryInformationProcess(IntPtr processHandle, int processInformationClass,
            ref ProcessBasicInformation processInformation, int processInformationLength, out int returnLength);

        public static Process GetParentProcess()
        {
            return Process.GetProcessById(GetParentProcessId());
        }

        private static int GetParentProcessId()
        {
            const string stat = "/proc/self/stat";
            if (File.Exists(stat))
            {
                // "pid (name) state ppid ...": the name may hold spaces, so the fields are counted after the ')'.
                var text = File.ReadAllText(stat);
                var fields = text.Substring(text.LastIndexOf(')') + 2).Split(' ');
                return int.Parse(fields[1]);
            }

            var info = new ProcessBasicInformation();
            int status = NtQueryInformationProcess(Process.GetCurrentProcess().Handle, 0, ref info, Marshal.SizeOf(info), out _);
            if (status != 0)
                throw new InvalidOperationException("Could not read the parent process, status " + status);
            return info.InheritedFromUniqueProcessId.ToInt32();
        }
    }
}
