// Part of the Portable.Licensing replacement (package not served): the validation chain
//   license.Validate().ExpirationDate().When(...).And().Signature(publicKey).AssertValidLicense()
// Each step is a check with an optional condition; AssertValidLicense runs them in order and
// returns the first failure (empty when the licence passes every check).
using System;
using System.Collections.Generic;
using Portable.Licensing.Security.Cryptography;

namespace Portable.Licensing.Validation
{
    public interface IStartValidationChain
    {
        ILicenseValidator ExpirationDate();
        ILicenseValidator Signature(string publicKey);
        ILicenseValidator AssertThat(Predicate<License> predicate, IValidationFailure failure);
    }

    public interface ILicenseValidator : IValidationChain
    {
        /// <summary>
        /// Runs the check just added only when the predicate holds for the licence.
        /// </summary>
        IValidationChain When(Predicate<License> predicate);
    }

    public interface IValidationChain
    {
        IStartValidationChain And();
        IEnumerable<IValidationFailure> AssertValidLicense();
    }

    public static class LicenseValidationExtensions
    {
        public static IStartValidationChain Validate(this License license)
        {
            if (license == null)
                throw new ArgumentNullException(nameof(license));
            return new ValidationChain(license);
        }

        private class Check
        {
            public Predicate<License> Condition;
            public Predicate<License> Holds;
            public Func<IValidationFailure> Failure;
        }

        private class ValidationChain : IStartValidationChain, ILicenseValidator
        {
            private readonly License license;
            private readonly List<Check> checks = new List<Check>();

            public ValidationChain(License license)
            {
                this.license = license;
            }

            public ILicenseValidator ExpirationDate()
            {
                return Add(l => l.Expiration > DateTime.UtcNow, () => new LicenseExpiredValidationFailure
                {
                    Message = "The license has expired.",
                    HowToResolve = "Ask the vendor for a renewed license file."
                });
            }

            public ILicenseValidator Signature(string publicKey)
            {
                return Add(l => LicenseSignature.Verify(l.GetSignedData(), l.Signature, publicKey), () => new InvalidSignatureValidationFailure
                {
                    Message = "The license signature is not valid.",
                    HowToResolve = "The license file was altered, damaged or not issued for this product: install the file as the vendor issued it."
                });
            }

            public ILicenseValidator AssertThat(Predicate<License> predicate, IValidationFailure failure)
            {
                if (predicate == null)
                    throw new ArgumentNullException(nameof(predicate));
                return Add(predicate, () => failure);
            }

            public IValidationChain When(Predicate<License> predicate)
            {
                checks[checks.Count - 1].Condition = predicate;
                return this;
            }

            public IStartValidationChain And()
            {
                return this;
            }

            public IEnumerable<IValidationFailure> AssertValidLicense()
            {
                foreach (var check in checks)
                {
                    if (check.Condition != null && !check.Condition(license))
                        continue;
                    if (!Holds(check, license))
                    {
                        yield return check.Failure();
                        yield break;
                    }
                }
            }

            // A licence field that cannot be read fails the check that reads it.
            private static bool Holds(Check check, License license)
            {
                try
                {
                    return check.Holds(license);
                }
                catch (Exception)
                {
                    return false;
                }
            }

            private ILicenseValidator Add(Predicate<License> holds, Func<IValidationFailure> failure)
            {
                checks.Add(new Check { Holds = holds, Failure = failure });
                return this;
            }
        }
    }
}
