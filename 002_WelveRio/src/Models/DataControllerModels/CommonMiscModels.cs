using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using WelveRio.Helpers;

namespace WelveRio.Models.DataControllerModels
{
    #region Lookup lists
    public class GetPermissionsViewModel
    {
        public int TotalItems { get; set; }
        public int ItemPerPage { get; set; }
        public int CurrentPage { get; set; }
        public List<GetPermissionViewModel> Data { get; set; }
    }

    public class GetPermissionViewModel
    {
        public int PermissionId { get; set; }
        public string Permission { get; set; }
    }

    public class GetJoinTypesViewModel
    {
        public int TotalItems { get; set; }
        public int ItemPerPage { get; set; }
        public int CurrentPage { get; set; }
        public List<GetJoinTypeViewModel> Data { get; set; }
    }

    public class GetJoinTypeViewModel
    {
        public int JoinTypeId { get; set; }
        public string JoinTypeDescription { get; set; }
        public bool IsDefault { get; set; }
    }

    public class GetSQLDataTypesViewModel
    {
        public int TotalItems { get; set; }
        public int ItemPerPage { get; set; }
        public int CurrentPage { get; set; }
        public List<GetSQLDataTypeViewModel> Data { get; set; }
    }

    public class GetSQLDataTypeViewModel
    {
        public int DataTypeId { get; set; }
        public string DataType { get; set; }
        public string Category { get; set; }
        public bool ExcelOK { get; set; }
    }
    #endregion

    #region Settings
    /// <summary>
    /// A setting of the tQQAppSettings key/value store.
    /// </summary>
    public class AppSettingItem
    {
        public int Id { get; set; }
        public string SettingKey { get; set; }
        public string SettingValue { get; set; }
        public string Category { get; set; }
        public string Description { get; set; }
        public string DataType { get; set; }
        public bool IsEncrypted { get; set; }
        public DateTime LastModifiedDate { get; set; }
        public string ModifiedBy { get; set; }
    }

    /// <summary>
    /// A name/value entry of the JSON settings file.
    /// </summary>
    public class Setting
    {
        public string Name { get; set; }
        public string Value { get; set; }
    }

    /// <summary>
    /// Outcome of an operation.
    /// </summary>
    public class OperationResult<T>
    {
        public OperationResult(T result)
        {
            Result = result;
        }

        public T Result { get; set; }
    }

    /// <summary>
    /// Outcome of an operation with a message.
    /// </summary>
    public class OperationResult<T1, T2>
    {
        public OperationResult(T1 result, T2 message)
        {
            Result = result;
            Message = message;
        }

        public T1 Result { get; set; }
        public T2 Message { get; set; }
    }

    /// <summary>
    /// The characters that quote an object name in the SQL of the system database.
    /// </summary>
    public class GetObjectWrapperCharacter
    {
        public GetObjectWrapperCharacter(string leftWrapper, string rightWrapper, Constants.DBSystemName dbSystem)
        {
            LeftWrapper = leftWrapper;
            RightWrapper = rightWrapper;
            DBSystem = dbSystem;
        }

        public string LeftWrapper { get; set; }
        public string RightWrapper { get; set; }
        public Constants.DBSystemName DBSystem { get; set; }
    }

    /// <summary>
    /// Body of a refusal: the message to show.
    /// </summary>
    public class bb<T>
    {
        public bb(T message)
        {
            Message = message;
        }

        public T Message { get; set; }
    }
    #endregion

    #region RSS
    public class RssChannel
    {
        [XmlElement("item")]
        public List<RssChanelItem> Items { get; set; }
    }

    public class RssChanelItem
    {
        [XmlElement("title")]
        public string Title { get; set; }

        [XmlElement("link")]
        public string Link { get; set; }

        [XmlElement("creator", Namespace = "http://purl.org/dc/elements/1.1/")]
        public string Creator { get; set; }

        [XmlElement("pubDate")]
        public string PubDateStr { get; set; }

        /// <summary>
        /// Set from PubDateStr after reading; not part of the feed.
        /// </summary>
        [XmlIgnore]
        public DateTime PubDate { get; set; }
    }
    #endregion

    #region License
    public class ClientInfo
    {
        public string Name { get; set; }
        public string Company { get; set; }
        public string Email { get; set; }
        public string MACAddress { get; set; }
        public string ServerName { get; set; }
    }

    /// <summary>
    /// Answer of the licence service to a validate-and-issue request.
    /// </summary>
    public class ValidateAndIssueLicenseExtModel
    {
        public bool IsValid { get; set; }
        public List<string> ErrorCode { get; set; }
        /// <summary>
        /// The issued licence file text.
        /// </summary>
        public string Data { get; set; }
    }

    /// <summary>
    /// Answer of the licence service to a status request.
    /// </summary>
    public class GetLicenseStatusModel
    {
        public bool IsValid { get; set; }
        public List<string> ErrorCode { get; set; }
        public LicenseStatusEnum Status { get; set; }
    }
    #endregion
}
