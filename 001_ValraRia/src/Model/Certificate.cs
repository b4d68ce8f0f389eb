using System.Security.Cryptography.X509Certificates;

namespace ValraRia.Model
{
    /// <summary>A certificate offered in a combo box: display name and the certificate itself.</summary>
    public class Certificate
    {
        public string Name { get; set; }

        public X509Certificate2 Value { get; set; }
    }
}
