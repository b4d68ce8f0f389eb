// Part of the Portable.Licensing replacement (package not served): the reasons a licence fails
// validation, as returned by AssertValidLicense().
namespace Portable.Licensing.Validation
{
    public interface IValidationFailure
    {
        string Message { get; set; }
        string HowToResolve { get; set; }
    }

    public class GeneralValidationFailure : IValidationFailure
    {
        public string Message { get; set; }
        public string HowToResolve { get; set; }
    }

    public class LicenseExpiredValidationFailure : IValidationFailure
    {
        public string Message { get; set; }
        public string HowToResolve { get; set; }
    }

    public class InvalidSignatureValidationFailure : IValidationFailure
    {
        public string Message { get; set; }
        public string HowToResolve { get; set; }
    }
}
