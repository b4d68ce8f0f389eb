/*
 * Reports on the program's license by loading it through LicenseManager, from the machine or from
 * supplied text, then checking validity, limits and features. Each public method creates its own
 * LicenseManager, so nothing is shared between calls and each call loads the license again. The
 * two status methods fill a LicenseStatus with existence, validity, expiry, remaining days and an
 * expiry warning, and the machine variant also records the file's last write time. The IsExceed
 * methods and IsAllowingEpilogue each ask about one limit or feature.
 */
using System;
using System.IO;
using System.Web;
using Portable.Licensing;
using Portable.Licensing.Exceptions;
using WelveRio.Helpers;
using Portable.Licensing.Security.Cryptography;
using System.Security.Cryptography;
using WelveRio.Models.DataControllerModels;
using WelveRio.Properties;

namespace WelveRio.Helpers
{
    #region LicenseHelper
    public class LicenseHelper
    {
        /// <summary>
        /// Returns PELRIMEXLicense when the load succeeds, otherwise throws a plain Exception
        /// reading "License is not found."; the catch rethrows with throw;, so the stack trace is
        /// kept and nothing else is handled.
        /// </summary>
        public static License GetLicenseOfMachine()
        {
            try
            {

                LicenseManager licenseManager = new LicenseManager();
                bool isLoadFromMachine = licenseManager.LoadLicenseFromMachine();
                if (isLoadFromMachine)
                {
                    return licenseManager.PELRIMEXLicense;
                }
                else
                    throw new Exception(string.Format("{0} is not found.", "License"));
            }
            catch (Exception)
            {

                throw;
            }
        }

        public static LicenseStatus GetLicenseStatusFromMachine()
        {
            try
            {
                LicenseStatus licenseStatus = new LicenseStatus();
                LicenseManager licenseManager = new LicenseManager();
                bool isLoadFromMachine = licenseManager.LoadLicenseFromMachine();


                if (isLoadFromMachine)
                {
                    licenseStatus.IsExisted = true;

                    // The path is built from the application base directory, apart from the load
                    // call; File.GetLastWriteTime returns a fixed placeholder time instead of
                    // throwing when the file is missing.
                    var licenseFilePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "License", "License.lic");
                    licenseStatus.ModifyDate = File.GetLastWriteTime(licenseFilePath);

                    // Id, virtual-machine flag, expiry and type are copied whether or not
                    // validation passes.
                    LicenceValidationResult licenceValidationResult = licenseManager.ValidateLicense(isCheckLicenseVersion: true);
                    licenseStatus.Id = licenseManager.PELRIMEXLicense.Id.ToString();
                    licenseStatus.IsOnVirtualMachine = licenseManager.IsOnVirtualMachine;
                    // The MMM month abbreviation follows the current culture.
                    licenseStatus.ExpiredDate = licenseManager.PELRIMEXLicense.Expiration.ToString("dd-MMM-yyyy");
                    licenseStatus.LicenceType = licenseManager.PELRIMEXLicense.Type.ToString();
                    if (licenceValidationResult.IsValid)
                    {
                        licenseStatus.IsValid = true;
                        DateTime toDate = DateTime.Today;
                        DateTime fromDate = licenseManager.PELRIMEXLicense.Expiration;
                        // Example: expiry at midnight ten days after today gives 10 - 1 = 9; a
                        // time part is truncated toward zero, so 10.5 days also gives 9; a past
                        // expiry gives a negative count.
                        licenseStatus.RemainingDays = (int)(fromDate - toDate).TotalDays - 1;

                        // Trial licenses always warn; other types warn when RemainingDays is at
                        // most the DayBeforeExpireLicense setting, e.g. 30 with 9 days left.
                        if (licenseManager.PELRIMEXLicense.Type == LicenseType.Trial)
                        {
                            licenseStatus.IsWarningExpiredDate = true;
                        }
                        else
                        {
                            int dayBefore = WelveRio.Properties.Settings.Default.DayBeforeExpireLicense;

                            if (licenseStatus.RemainingDays <= dayBefore)
                            {
                                licenseStatus.IsWarningExpiredDate = true;
                            }
                        }

                    }
                    else
                    {
                        licenseStatus.IsValid = false;
                        licenseStatus.LicenseError = licenceValidationResult.Error;
                    }
                }
                else
                {
                    // Only IsExisted and LicenseError are set for a missing license; other fields
                    // keep their initial values.
                    licenseStatus.IsExisted = false;
                    licenseStatus.LicenseError = string.Format("{0} is not found.", "License");
                }

                return licenseStatus;
            }
            catch (Exception)
            {

                throw;
            }
        }

        /// <summary>
        /// Same logic as the machine variant applied to license text passed in, except ModifyDate
        /// is never set; isLoadFromMachine here holds the result of LoadLicenseFromText.
        /// </summary>
        public static LicenseStatus GetLicenseStatusFromText(string data)
        {
            try
            {
                LicenseStatus licenseStatus = new LicenseStatus();
                LicenseManager licenseManager = new LicenseManager();
                bool isLoadFromMachine = licenseManager.LoadLicenseFromText(data);
                if (isLoadFromMachine)
                {
                    licenseStatus.IsExisted = true;
                    LicenceValidationResult licenceValidationResult = licenseManager.ValidateLicense(isCheckLicenseVersion: true);
                    licenseStatus.Id = licenseManager.PELRIMEXLicense.Id.ToString();
                    licenseStatus.IsOnVirtualMachine = licenseManager.IsOnVirtualMachine;
                    licenseStatus.ExpiredDate = licenseManager.PELRIMEXLicense.Expiration.ToString("dd-MMM-yyyy");
                    licenseStatus.LicenceType = licenseManager.PELRIMEXLicense.Type.ToString();
                    if (licenceValidationResult.IsValid)
                    {
                        licenseStatus.IsValid = true;
                        DateTime toDate = DateTime.Today;
                        DateTime fromDate = licenseManager.PELRIMEXLicense.Expiration;
                        licenseStatus.RemainingDays = (int)(fromDate - toDate).TotalDays - 1;

                        if (licenseManager.PELRIMEXLicense.Type == LicenseType.Trial)
                        {
                            licenseStatus.IsWarningExpiredDate = true;
                        }
                        else
                        {
                            int dayBefore = WelveRio.Properties.Settings.Default.DayBeforeExpireLicense;

                            if (licenseStatus.RemainingDays <= dayBefore)
                            {
                                licenseStatus.IsWarningExpiredDate = true;
                            }
                        }

                    }
                    else
                    {
                        licenseStatus.IsValid = false;
                        licenseStatus.LicenseError = licenceValidationResult.Error;
                    }
                }
                else
                {
                    licenseStatus.IsExisted = false;
                    licenseStatus.LicenseError = string.Format("{0} is not found.", "License");
                }

                return licenseStatus;
            }
            catch (Exception)
            {

                throw;
            }
        }



        /// <summary>
        /// The load result is not checked before the limit query is delegated; the IsExceed methods
        /// below follow the same pattern.
        /// </summary>
        public static bool IsExceedServer()
        {
            LicenseManager licenseManager = new LicenseManager();
            licenseManager.LoadLicenseFromMachine();
            bool result = licenseManager.IsExceedServer();
            return result;
        }
        public static bool IsExceedDatabase()
        {
            LicenseManager licenseManager = new LicenseManager();
            licenseManager.LoadLicenseFromMachine();
            bool result = licenseManager.IsExceedDatabase();
            return result;
        }
        public static bool IsExceedActiveUser()
        {
            LicenseManager licenseManager = new LicenseManager();
            licenseManager.LoadLicenseFromMachine();
            bool result = licenseManager.IsExceedActiveUser();
            return result;
        }
        /// <summary>
        /// The database name is passed on so the manager can count active queries for that database
        /// alone.
        /// </summary>
        public static bool IsExceedActiveQuery(string database)
        {
            LicenseManager licenseManager = new LicenseManager();
            licenseManager.LoadLicenseFromMachine();
            bool result = licenseManager.IsExceedActiveQuery(database);
            return result;
        }
        public static bool IsExceedActiveView(string database)
        {
            LicenseManager licenseManager = new LicenseManager();
            licenseManager.LoadLicenseFromMachine();
            bool result = licenseManager.IsExceedActiveView(database);
            return result;
        }

        /// <summary>
        /// An empty or missing feature value, or "1", allows the epilogue; any other value, such as
        /// "0", denies it.
        /// </summary>
        public static bool IsAllowingEpilogue()
        {
            LicenseManager licenseManager = new LicenseManager();
            licenseManager.LoadLicenseFromMachine();
            string featureValue = licenseManager.PELRIMEXLicense.ProductFeatures.Get("pelrimex-epilogue");
            if (string.IsNullOrEmpty(featureValue) || (featureValue == "1"))
            {
                return true;
            }
            return false;
        }
    }
    #endregion
}
