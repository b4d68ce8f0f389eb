using System;
using System.Collections.Generic;
using WelveRio.Models.DataControllerModels;

namespace WelveRio.Helpers
{
    /// <summary>
    /// The user the MySQL branch of CreateSecurityUser hands to the user manager, built from the
    /// request as the SQL Server branch builds it, after checking the request's e-mail address and
    /// phone number against those already taken (SQLServer.MySQLToSQLServerRecords).
    /// </summary>
    public static class AccountMySQL
    {
        public static void CreateApplicationUser(CreateSecurityUserBindingModel model, List<string> existingEmails, List<string> existingPhoneNumbers, out ApplicationUser user)
        {
            if (!string.IsNullOrEmpty(model.Email) && existingEmails.Exists(e => string.Equals(e, model.Email, StringComparison.OrdinalIgnoreCase)))
            {
                throw new Exception($"Email {model.Email} is already taken.");
            }
            if (!string.IsNullOrEmpty(model.PhoneNumber) && existingPhoneNumbers.Contains(model.PhoneNumber))
            {
                throw new Exception($"Phone number {model.PhoneNumber} is already taken.");
            }

            user = new ApplicationUser()
            {
                // The id the caller keys the user's role and database rows by.
                Id = string.IsNullOrEmpty(model.UserId) ? Guid.NewGuid().ToString() : model.UserId,
                UserName = model.UserName,
                Email = model.Email,
                PhoneNumber = model.PhoneNumber,
                LockoutEnabled = true,
                EmailConfirmed = false,
                SendTowFactorMessage = true,
                TwoFactorEnabled = false,
                DateCreated = DateTime.Now,
                IdentityProvider = model.IdentityProvider,
                UserDomain = model.UserDomain,
                IsLDAPUser = false,
                PasswordChangedDate = DateTime.Now.AddDays(90),
                FirstName = model.FirstName,
                LastName = model.LastName
            };
        }
    }
}
