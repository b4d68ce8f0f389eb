namespace ValraRia.Model
{
    /// <summary>
    /// One IIS site binding: protocol (http/https), IP address ("*" for all unassigned), port,
    /// host name and, for https, the SSL certificate.
    /// </summary>
    public class SiteBinding
    {
        public string BindingType { get; set; }

        public string BindingIPAddress { get; set; }

        public int BindingPort { get; set; }

        public string BindingHostName { get; set; }

        public Certificate BindingSSLCertificate { get; set; }
    }
}
