namespace PELRIMEXUtility.Model
{
    /// <summary>
    /// A licence check's answer: the day count the library gave and the status it maps to.
    /// </summary>
    public class LicenseData
    {
        public int Days { get; set; }

        public LicenseStatus Status { get; set; }
    }
}
