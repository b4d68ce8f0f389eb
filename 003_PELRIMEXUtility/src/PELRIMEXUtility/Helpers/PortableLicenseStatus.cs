namespace PELRIMEXUtility.Helpers
{
    /// <summary>
    /// What frmMain shows about a licence: whether it is valid and present, whether it is a trial,
    /// its days left (-1 when not valid) and the reasons it was refused.
    /// </summary>
    public class PortableLicenseStatus
    {
        public bool IsValid { get; set; }

        public bool IsExisted { get; set; }

        public bool IsTrial { get; set; }

        public int DaysBeforeExpired { get; set; }

        public string ErrorMsg { get; set; }
    }
}
