/*
 * Marker read by LicenseValidationFilter to exempt a class or method from checks.
 */
using System;

namespace WelveRio.Filters
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, AllowMultiple = false)]
    public class SkipLicenseCheckAttribute : Attribute
    {
    }
}
