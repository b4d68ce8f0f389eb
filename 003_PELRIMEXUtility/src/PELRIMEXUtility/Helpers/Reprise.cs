// Stands in for the Win32 library loading that RepriseWrapper goes through (LoadLibrary,
// GetProcAddress, FreeLibrary on the RLM-ez native library). That library cannot be had here, so
// loading it always reports it as absent; nothing in this version calls RepriseWrapper.
using System;
using System.Runtime.InteropServices;

namespace PELRIMEXUtility.Helpers
{
    public static class Reprise
    {
        /// <summary>
        /// Loads the RLM-ez library at libPath. The library is not available, so this throws.
        /// </summary>
        public static IntPtr LoadLibrary(string libPath)
        {
            throw new DllNotFoundException($"The RLM-ez library '{libPath}' is not available on this machine.");
        }

        /// <summary>
        /// The address of an export of a loaded library; no library is ever loaded, so there is none.
        /// </summary>
        public static IntPtr GetProcAddress(IntPtr hModule, string procName)
        {
            return IntPtr.Zero;
        }

        /// <summary>
        /// False: there is no loaded library to release.
        /// </summary>
        public static bool FreeLibrary(IntPtr hModule)
        {
            return false;
        }

        /// <summary>
        /// The ANSI text the library wrote at ptr.
        /// </summary>
        public static string marshalToString(IntPtr ptr)
        {
            return Marshal.PtrToStringAnsi(ptr);
        }
    }
}
