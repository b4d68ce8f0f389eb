using WelveRio.Config;
using WelveRio.Controllers;
using WelveRio.DataAccess.DataSource;
using WelveRio.Models;
using WelveRio.Models.ModelContexts.SQLContext;
using Portable.Licensing;
using Portable.Licensing.Validation;
using System;
using System.Data.SqlClient;
using System.Management;
using System.Security.Cryptography;
using System.Web;
using System.Web.Caching;

namespace WelveRio.Helpers
{
    public class LicenseManagerModels
    {
        public LicenseManagerModels()
        {
        }
    }

    /// <summary>
    /// Every field is a plain settable property with default values, so a fresh instance reports
    /// not valid, not existing, zero remaining days and no warning until filled in.
    /// </summary>
    public class LicenseStatus
    {
        public LicenseStatus()
        {
            // BuyLicenceURL is copied from application settings when the object is built, so every
            // status carries the purchase link even if nothing else sets it; a later settings
            // change only affects new instances.
            BuyLicenceURL = Properties.Settings.Default.BuyLicenseURL;
        }
        /// <summary>
        /// Código de licencia válido o no
        /// </summary>
        public bool IsValid { get; set; }

        /// <summary>
        /// Código de licencia existe o no
        /// </summary>
        public bool IsExisted { get; set; }

        /// <summary>
        /// Código de licencia de máquina virtual o no
        /// </summary>
        public bool IsOnVirtualMachine { get; set; }

        /// <summary>
        /// Ngày hết hạn
        /// </summary>
        public string ExpiredDate { get; set; }

        /// <summary>
        /// Id của License
        /// </summary>
        public string Id { get; set; }

        /// <summary>
        /// Loại license
        /// </summary>
        public string LicenceType { get; set; }

        /// <summary>
        /// Thông báo lỗi licencse
        /// </summary>
        public string LicenseError { get; set; }

        /// <summary>
        /// Link mua hàng
        /// </summary>
        public string BuyLicenceURL { get; set; }
        /// <summary>
        /// Cờ đánh dấu hiển thị cảnh báo hết hạn license
        /// </summary>
        public bool IsWarningExpiredDate { get; set; }

        /// <summary>
        /// Số ngày còn lại trước khi hết hạn license
        /// </summary>
        public int RemainingDays { get; set; }

        /// <summary>
        /// Cờ kiểm tra license có đã được cập nhật mới không
        /// </summary>
        public bool IsUpdated { get; set; }

        /// <summary>
        /// Ngày sửa đổi license
        /// </summary>
        public DateTime? ModifyDate { get; set; }

    }
    /// <summary>
    /// DoValidate and IsValid are separate flags, so a result can record that validation was
    /// skipped as distinct from validation that failed.
    /// </summary>
    public class LicenceValidationResult
    {
        public bool DoValidate { get; set; }
        public bool IsValid { get; set; }
        /// <summary>
        /// Nothing here ties Error to IsValid being false; callers should not assume Error is null
        /// on success.
        /// </summary>
        public string Error { get; set; }
    }
    /// <summary>
    /// Catch windows machine infos (HallID.a.k.a machineCode, manufacturer, modelNumber)
    /// </summary>
    public class MachineInfo
    {
        /// <summary>
        /// Manufacturer, Model and Data start null and nothing here fills them.
        /// </summary>
        public string Manufacturer { get; set; }
        public string Model { get; set; }
        public string Data { get; set; }
    }
}
