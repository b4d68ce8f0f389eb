/*
 * Declares license request and response models. A license import carries raw bytes and returns a
 * Helpers.LicenseStatus, an activation request carries a code, and a license read returns client
 * and license details. LicenseInfo lists Feature entries, each with a label, name, data type,
 * limit value, display text and current server-wide usage.
 */
using WelveRio.Helpers;
using System;
using System.Collections.Generic;
using System.Web;

namespace WelveRio.Models.DataControllerModels
{
    #region License
    #region Binding Model
    public class LicenseBindingModels
    {

    }
    public class ImportLicenseBindingModel
    {
        public byte[] Data { get; set; }
    }
    public class ValidateAndIssueLicenseModel
    {
        public string ActivationCode { get; set; }
    }
    #endregion

    #region View Model
    public class LicenseViewModels
    {

    }

    public class ImportLicenseViewModel
    {
        public Helpers.LicenseStatus LoadLicenseStatus { get; set; }
    }

    public class GetLicenseViewModel
    {
        public ClientInfo ClientInfo { get; set; }
        public LicenseInfo LicenseInfo { get; set; }
    }

    public class Feature
    {
        public string Label { get; set; }
        public string Name { get; set; }
        public string FeatureDataType { get; set; }

        /// <summary>
        /// For future use, 0 means unlimited.
        /// </summary>
        public int Value { get; set; }
        public string DisplayValue { get; set; }

        /// <summary>
        /// For Measured feature type, this is a usage in the server
        /// not a usage for a single user.
        /// </summary>
        public int CurrentUsage { get; set; }
    }
    /// <summary>
    /// Expiration is a DateTime, and Features has no default, so it stays null unless set.
    /// </summary>
    public class LicenseInfo
    {
        public Guid ID { get; set; }
        public string LicenseEdition { get; set; }
        public int Quantity { get; set; }
        public DateTime Expiration { get; set; }
        public List<Feature> Features { get; set; }
    }
    #endregion
    #endregion
}
