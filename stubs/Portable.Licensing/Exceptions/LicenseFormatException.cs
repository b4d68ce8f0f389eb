// Part of the Portable.Licensing replacement (package not served): raised when well-formed XML is
// not a licence, or a licence field cannot be read.
using System;

namespace Portable.Licensing.Exceptions
{
    public class LicenseFormatException : Exception
    {
        public LicenseFormatException(string message) : base(message)
        {
        }
    }
}
