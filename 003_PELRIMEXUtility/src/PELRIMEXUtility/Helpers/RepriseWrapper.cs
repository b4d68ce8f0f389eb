/*
 * Wraps four exports of a native RLM-ez license library that is loaded at run time from a path the
 * caller supplies. Each public method loads the library and binds the exports it needs to the
 * private Cdecl delegate types through GetProcAddress and Marshal.GetDelegateForFunctionPointer.
 * It then calls them and releases the library again in finally. A checkout reports a return code,
 * plus a day count through a ref int, which the read methods turn into LicenseData with a
 * LicenseStatus; unexpected codes become exceptions carrying the library's error text. Methods
 * that take a license folder make it the process's current directory for the call and restore the
 * previous one afterwards.
 */
using PELRIMEXUtility;
using PELRIMEXUtility.Helpers;
using PELRIMEXUtility.Model;
using System;
using System.Runtime.InteropServices;

namespace PELRIMEXUtility.Helpers
{
    public class RepriseWrapper
    {
        #region DLL Import
        /// <summary>
        /// Each delegate is built only from the export pointer of the same name, so its signature
        /// must match that export. Strings use the attribute's default character set.
        /// </summary>
        [return: MarshalAs(UnmanagedType.I4)]
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int rlmez_checkout(string product, string version, ref int days);

        [return: MarshalAs(UnmanagedType.I4)]
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int rlmez_demo(string product, string version, int days);

        [return: MarshalAs(UnmanagedType.I4)]
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int rlmez_demox(string product, string version);

        [return: MarshalAs(UnmanagedType.SysInt)]
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate IntPtr rlmez_errstring(int err, [Out] byte[] sarray);
        #endregion

        /// <summary>
        /// Checks out webProduct without changing the current directory, then maps the result. Code
        /// 0 with negative days gives Expired, with 0 days gives Permanent, and with positive days
        /// gives Installed. Code -1 gives NotFound, code -3 gives Expired, and any other code
        /// throws. Days are copied into every returned result; for example, code 0 with days 45
        /// gives Installed with 45.
        /// </summary>
        public static LicenseData GetInstalledLicense(string libPath, string webProduct, string version)
        {
            int numRet;
            int days = 0;
            var libAddress = Reprise.LoadLibrary(libPath);
            try
            {
                var rlmez_checkoutPointer = Reprise.GetProcAddress(libAddress, "rlmez_checkout");
                var rlmez_errstringPointer = Reprise.GetProcAddress(libAddress, "rlmez_errstring");
                var rlmez_checkoutMethod = (rlmez_checkout)(Marshal.GetDelegateForFunctionPointer(rlmez_checkoutPointer, typeof(rlmez_checkout)));
                var rlmez_errstringMethod = (rlmez_errstring)(Marshal.GetDelegateForFunctionPointer(rlmez_errstringPointer, typeof(rlmez_errstring)));
                numRet = rlmez_checkoutMethod(webProduct, version, ref days);

                var result = new LicenseData();
                if (numRet == 0)
                {
                    if (days < 0)
                    {
                        result.Days = days;
                        result.Status = LicenseStatus.Expired;
                        return result;
                    }
                    else if (days == 0)
                    {
                        result.Days = days;
                        result.Status = LicenseStatus.Permanent;
                        return result;
                    }
                    else
                    {
                        result.Days = days;
                        result.Status = LicenseStatus.Installed;
                        return result;
                    }
                }
                else if (numRet == -1)
                {
                    result.Days = days;
                    result.Status = LicenseStatus.NotFound;
                    return result;
                }
                else if (numRet == -3)
                {
                    result.Days = days;
                    result.Status = LicenseStatus.Expired;
                    return result;
                }
                else
                {
                    byte[] msgBuf = new byte[1000];
                    // The error text is fetched for the checkout's own code while the library is
                    // still loaded, before finally releases it.
                    throw new Exception(Reprise.marshalToString(rlmez_errstringMethod(numRet, msgBuf)));
                }

            }
            catch { throw; }
            finally
            {
                // Calls FreeLibrary again while it returns true, at most ten times, so the loop
                // ends even if every release succeeds.
                int count = 0;
                while (Reprise.FreeLibrary(libAddress))
                {
                    count++;
                    if (count == 10) break;
                }
            }
        }

        /// <summary>
        /// Uses the same status mapping as GetInstalledLicense, but for consoleProduct and with
        /// licFolderPath as the current directory during the checkout. The previous directory is
        /// captured before any change and restored in finally, so it comes back whether the
        /// checkout returns or throws. SetCurrentDirectory is process-wide, so other threads also
        /// see the license folder until then.
        /// </summary>
        public static LicenseData GetLicenseFromFile(string libPath, string licFolderPath, string consoleProduct, string version)
        { 
            int numRet;
            int days = 0;
            var currentFolder = System.IO.Directory.GetCurrentDirectory();
            var libAddress = Reprise.LoadLibrary(libPath);
            try
            {
                var rlmez_checkoutPointer = Reprise.GetProcAddress(libAddress, "rlmez_checkout");
                var rlmez_errstringPointer = Reprise.GetProcAddress(libAddress, "rlmez_errstring");
                var rlmez_checkoutMethod = (rlmez_checkout)(Marshal.GetDelegateForFunctionPointer(rlmez_checkoutPointer, typeof(rlmez_checkout)));
                var rlmez_errstringMethod = (rlmez_errstring)(Marshal.GetDelegateForFunctionPointer(rlmez_errstringPointer, typeof(rlmez_errstring)));
                // Set after the delegates are bound and just before the checkout, so the checkout
                // is the only call that runs inside the license folder.
                System.IO.Directory.SetCurrentDirectory(licFolderPath);
                numRet = rlmez_checkoutMethod(consoleProduct, version, ref days);

                var result = new LicenseData();
                if (numRet == 0)
                {
                    if (days < 0)
                    {
                        result.Days = days;
                        result.Status = LicenseStatus.Expired;
                        return result;
                    }
                    else if (days == 0)
                    {
                        result.Days = days;
                        result.Status = LicenseStatus.Permanent;
                        return result;
                    }
                    else
                    {
                        result.Days = days;
                        result.Status = LicenseStatus.Installed;
                        return result;
                    }
                }
                else if (numRet == -1)
                {
                    result.Days = days;
                    result.Status = LicenseStatus.NotFound;
                    return result;
                }
                else if (numRet == -3)
                {
                    result.Days = days;
                    result.Status = LicenseStatus.Expired;
                    return result;
                }
                else
                {
                    byte[] msgBuf = new byte[1000];
                    throw new Exception(Reprise.marshalToString(rlmez_errstringMethod(numRet, msgBuf)));
                }

            }
            catch { throw; }
            finally
            {
                System.IO.Directory.SetCurrentDirectory(currentFolder);
                int count = 0;
                while (Reprise.FreeLibrary(libAddress))
                {
                    count++;
                    if (count == 10) break;
                }
            }
        }

        /// <summary>
        /// Returns true only after a successful removal. A checkout code of -1 means nothing is
        /// installed and ends in an exception. Any other code, including -3 for an expired license,
        /// counts as found and leads to rlmez_demox. A non-zero result from that call throws
        /// "Remove license failed" plus the library's error text.
        /// </summary>
        public static bool RemoveInstalledLicense(string libPath, string webProduct, string version)
        {
            int numRet;
            int days = 0;
            var libAddress = Reprise.LoadLibrary(libPath);
            try
            {
                var rlmez_checkoutPointer = Reprise.GetProcAddress(libAddress, "rlmez_checkout");
                var rlmez_demoxPointer = Reprise.GetProcAddress(libAddress, "rlmez_demox");
                var rlmez_errstringPointer = Reprise.GetProcAddress(libAddress, "rlmez_errstring");
                var rlmez_checkoutMethod = (rlmez_checkout)(Marshal.GetDelegateForFunctionPointer(rlmez_checkoutPointer, typeof(rlmez_checkout)));
                var rlmez_demoxMethod = (rlmez_demox)(Marshal.GetDelegateForFunctionPointer(rlmez_demoxPointer, typeof(rlmez_demox)));
                var rlmez_errstringMethod = (rlmez_errstring)(Marshal.GetDelegateForFunctionPointer(rlmez_errstringPointer, typeof(rlmez_errstring)));
                numRet = rlmez_checkoutMethod(webProduct, version, ref days);

                if (numRet != -1)//Found installed license
                {
                    if (rlmez_demoxMethod(webProduct, version) == 0)
                    {
                        return true;
                    }
                    else
                    {
                        string errMsg = "Remove license failed";
                        byte[] msgBuf = new byte[1000];
                        string errorState = Reprise.marshalToString(rlmez_errstringMethod(numRet, msgBuf));
                        throw new Exception(string.Format("{0}. {1}", errMsg, errorState));
                    }
                }
               
                throw new Exception("No license was installed on this machine");
            }
            catch { throw; }
            finally
            {
                int count = 0;
                while (Reprise.FreeLibrary(libAddress))
                {
                    count++;
                    if (count == 10) break;
                }
            }
        }

        /// <summary>
        /// Reads the consoleProduct license from licFolderPath, then replaces the installed
        /// webProduct license with one that lasts the same number of days: rlmez_demox removes the
        /// old license and rlmez_demo installs the new one. The branch is chosen by days alone, and
        /// numRet is consulted only when days is negative. For example, a checkout that writes 30
        /// prints "29 days to expiration", removes the old license and installs a new one for 30
        /// days.
        /// </summary>
        public static void InstallLicense(string libPath, string licFolderPath, string consoleProduct, string webProduct, string version)
        { 
            int numRet;
            int days = 0;
            var currentFolder = System.IO.Directory.GetCurrentDirectory();
            var libAddress = Reprise.LoadLibrary(libPath);
            try
            {
                var rlmez_checkoutPointer = Reprise.GetProcAddress(libAddress, "rlmez_checkout");
                var rlmez_demoxPointer = Reprise.GetProcAddress(libAddress, "rlmez_demox");
                var rlmez_demoPointer = Reprise.GetProcAddress(libAddress, "rlmez_demo");
                var rlmez_errstringPointer = Reprise.GetProcAddress(libAddress, "rlmez_errstring");
                var rlmez_checkoutMethod = (rlmez_checkout)(Marshal.GetDelegateForFunctionPointer(rlmez_checkoutPointer, typeof(rlmez_checkout)));
                var rlmez_demoxMethod = (rlmez_demox)(Marshal.GetDelegateForFunctionPointer(rlmez_demoxPointer, typeof(rlmez_demox)));
                var rlmez_demoMethod = (rlmez_demo)(Marshal.GetDelegateForFunctionPointer(rlmez_demoPointer, typeof(rlmez_demo)));
                var rlmez_errstringMethod = (rlmez_errstring)(Marshal.GetDelegateForFunctionPointer(rlmez_errstringPointer, typeof(rlmez_errstring)));
                System.IO.Directory.SetCurrentDirectory(licFolderPath);
                numRet = rlmez_checkoutMethod(consoleProduct, version, ref days);

                if (days >= 0)
                {
                    // Zero days stops the call with an exception before anything is removed, so a
                    // permanent license is never copied.
                    if (days == 0) {
                        throw new Exception("Permanent license");
                    }

                    // Prints days minus one, so a count of 1 is shown as "0 days to expiration".
                    Console.WriteLine((days-1).ToString() + " days to expiration");

                    //Remove old license
                    if (rlmez_demoxMethod(webProduct, version) == 0)
                    {
                        //Install new license
                        if (rlmez_demoMethod(webProduct, version, days) != 0)
                        {
                            //Install new license failed
                            string errMsg = "Install new license failed"; 
                            byte[] msgBuf = new byte[1000];
                            string errorState = Reprise.marshalToString(rlmez_errstringMethod(numRet, msgBuf));
                            throw new Exception(string.Format("{0}. {1}", errMsg, errorState));
                        }
                    }
                    else
                    {
                        //Remove license failed
                        string errMsg = "Uninstall old license failed";
                        byte[] msgBuf = new byte[1000];
                        string errorState = Reprise.marshalToString(rlmez_errstringMethod(numRet, msgBuf));
                        throw new Exception(string.Format("{0}. {1}", errMsg, errorState));
                    }
                }
                else
                {
                    // Negative days: each of the codes -141, -1 and -3 gets a fixed message, and
                    // any other code throws "Error." followed by the library's text.
                    if (numRet == -141)
                    {
                        throw new Exception("Your RLM-ez evaluation has expired");
                    }
                    else if (numRet == -1)
                    {
                        throw new Exception("No license file was found");
                    }
                    else if (numRet == -3)
                    {
                        throw new Exception("Target license is expired");
                    }
                    else
                    {
                        string errMsg = "Error";
                        byte[] msgBuf = new byte[1000];
                        string errorState = Reprise.marshalToString(rlmez_errstringMethod(numRet, msgBuf));
                        throw new Exception(string.Format("{0}. {1}", errMsg, errorState));
                    }
                }
            }
            catch { throw; }
            finally
            {
                // Restores the caller's directory before releasing the library, as
                // GetLicenseFromFile does.
                System.IO.Directory.SetCurrentDirectory(currentFolder);
                int count = 0;
                while (Reprise.FreeLibrary(libAddress))
                {
                    count++;
                    if (count == 10) break;
                }
            }
        }
        
    }
}
