/*
 * Builds the license view shown to users and handles importing, online activation, refresh and
 * status checks against a remote license API. GetLicense reads the machine license through
 * LicenseHelper and turns each product feature into a Feature with live usage, a label, a data
 * type and display text. ImportLicense parses uploaded bytes with a LicenseManager. A loaded
 * license with no "mac" attribute is passed to ValidateAndIssueLicense with its activation code;
 * otherwise the text is checked locally and, if valid, saved to License/License.lic under the
 * application base directory. ValidateAndIssueLicense, RefreshLicense and GetLicenseStatus share
 * one sequence: check for internet, get an authenticated HttpClient, call an endpoint, deserialize
 * the JSON, and map error codes through LoadLicenseStatusFailed. The first two also overwrite the
 * same license file with the text the server returns.
 */
using WelveRio.Helpers;
using WelveRio.Models.DataControllerModels;
using WelveRio.Models.IRepository;
using WelveRio.Properties;
using log4net;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;

namespace WelveRio.Models.Repository
{
    public class LicenseRepository : ILicenseRepository
    {
        /// <summary>
        /// One static logger is shared by all instances, so every entry is logged under this type's
        /// name.
        /// </summary>
        private static readonly ILog _log = LogManager.GetLogger(typeof(LicenseRepository));

        /// <summary>
        /// Client details come from the license customer and its "mac" and "server-name"
        /// attributes. License details come from Id, Quantity, the "edition" attribute and the
        /// expiration converted to local time. Nothing is caught for recovery: any failure is
        /// logged and rethrown.
        /// </summary>
        public GetLicenseViewModel GetLicense()
        {
            try
            {
                _log.Info("GetLicense called");
                var license = LicenseHelper.GetLicenseOfMachine();
                var result = new GetLicenseViewModel()
                {
                    ClientInfo = new ClientInfo
                    {
                        Name = license.Customer.Name,
                        Company = license.Customer.Company,
                        Email = license.Customer.Email,
                        MACAddress = license.AdditionalAttributes.Get("mac"),
                        ServerName = license.AdditionalAttributes.Get("server-name")
                    },
                    LicenseInfo = new LicenseInfo
                    {
                        Expiration = license.Expiration.ToLocalTime(),
                        ID = license.Id,
                        LicenseEdition = license.AdditionalAttributes.Get("edition"),
                        Quantity = license.Quantity
                    }
                };
                var pelrimexEpilogue = license.ProductFeatures.Get("pelrimex-epilogue");
                result.LicenseInfo.Features = new List<Feature>();
                // The unlimited marker is computed once from this license. Each feature value is
                // compared against it further down to decide whether to show "Unlimited".
                var unlimitedFlagVal = new LicenseManager().GetUnlimitedFlagValInt(license);
                // Each product feature produces exactly one Feature entry, added in the order
                // GetAll returns them.
                foreach (var feature in license.ProductFeatures.GetAll())
                {
                    var f = new Feature();
                    f.Name = feature.Key;

                    // Live usage is counted only for known keys. Any other feature, including
                    // "pelrimex-epilogue", reports 0.
                    switch (feature.Key)
                    {
                        case "pelrimex-server":
                            f.CurrentUsage = WelveRio.Helpers.LicenseManager.GetServerCount();
                            break;
                        case "pelrimex-database":
                            f.CurrentUsage = WelveRio.Helpers.LicenseManager.GetActiveDatabaseCount();
                            break;
                        case "pelrimex-active-query":
                            f.CurrentUsage = WelveRio.Helpers.LicenseManager.GetActiveQueryCount();
                            break;
                        case "pelrimex-active-user":
                        case "pelrimex-licensed-user":
                            f.CurrentUsage = WelveRio.Helpers.LicenseManager.GetUserCount();
                            break;
                        case "pelrimex-active-view":
                            f.CurrentUsage = WelveRio.Helpers.LicenseManager.GetActiveViewCount();
                            break;
                        default:
                            f.CurrentUsage = 0;
                            break;
                    }
                    // Convert.ToInt32 turns a null value into 0. A value that cannot be converted
                    // throws, which aborts the whole call through the catch below.
                    f.Value = Convert.ToInt32(feature.Value);

                    // An additional attribute whose key equals the feature key can hold a JSON
                    // description, for example {"Label":"Max Users","FeatureDataType":"BOOLEAN"}.
                    // It is read dynamically, so only its Label and FeatureDataType properties are
                    // used.
                    string description = license.AdditionalAttributes.Get(feature.Key);
                    if (!string.IsNullOrEmpty(description))
                    {
                        dynamic desc = JsonConvert.DeserializeObject<object>(description);
                        f.Label = desc.Label;
                        f.FeatureDataType = desc.FeatureDataType;
                    }
                    else
                    {
                        // With no description, the label is the raw key and the value is treated
                        // as a number.
                        f.Label = feature.Key;
                        f.FeatureDataType = "NUMBER";
                    }

                    // Built-in friendly labels apply only while the label still equals the key,
                    // either because there was no description or because its Label repeated the
                    // key. A custom label from the JSON is kept as is.
                    if (f.Label == f.Name)
                    {
                        switch (feature.Key)
                        {
                            case "pelrimex-server":
                                f.Label = "Active Servers";
                                break;
                            case "pelrimex-database":
                                f.Label = "Active Databases";
                                break;
                            case "pelrimex-active-query":
                                f.Label = "Active Queries";
                                break;
                            case "pelrimex-active-user":
                            case "pelrimex-licensed-user":
                                f.Label = "Active Users";
                                break;
                            case "pelrimex-active-view":
                                f.Label = "Active Views";
                                break;
                            case "pelrimex-epilogue":
                                f.Label = "Use Query Epilogue";
                                break;
                            default:
                                // Unknown keys keep their raw name as the label.
                                f.Label = f.Name;
                                break;
                        }
                    }

                    // ToLower makes the check case-insensitive, so "BOOLEAN" and "Boolean" both
                    // match. For booleans only a value of exactly 1 shows "Yes"; 0, 2 or any other
                    // value shows "No".
                    if (f.FeatureDataType.ToLower() == "boolean")
                    {
                        f.DisplayValue = f.Value == 1 ? "Yes" : "No";
                    }
                    else
                    {
                        // A numeric value equal to the unlimited marker shows "Unlimited". Any
                        // other value is shown as its number, so a value of 25 displays "25".
                        f.DisplayValue = f.Value == unlimitedFlagVal ? "Unlimited" : $"{f.Value}";
                    }

                    result.LicenseInfo.Features.Add(f);
                }
                return result;
            }
            catch (Exception ex)
            {
                _log.Error("Exception in GetLicense", ex);
                // A bare throw rethrows the original exception with its stack trace after logging.
                throw;
            }
        }

        /// <summary>
        /// The returned status describes either the online activation result or the local
        /// validation of the uploaded text, depending on which path is taken.
        /// </summary>
        public async Task<ImportLicenseViewModel> ImportLicense(ImportLicenseBindingModel model)
        {
            try
            {
                // Only lengths are logged, never the license content. A null Data logs 0.
                _log.Info($"ImportLicense called. Request: Data length={model.Data?.Length ?? 0}");
                var licenseData = Utility.ReadTextFromBinary(model.Data);
                _log.Info($"License data length: {licenseData?.Length ?? 0}");

                var licenseManager = new LicenseManager();
                // Whether the text parses as a license decides whether the MAC check below runs at
                // all. If parsing fails, control falls through to local validation.
                var isLoadLicenseSuccess = licenseManager.LoadLicenseFromText(licenseData);

                if (isLoadLicenseSuccess)
                {
                    // The MAC is upper-cased for the comparison. The null-conditional keeps a
                    // missing attribute as null instead of throwing.
                    var macAddress = licenseManager.PELRIMEXLicense.AdditionalAttributes.Get("mac")?.ToUpper();

                    // A license not bound to a MAC is treated as an activation request. The online
                    // result is returned in its place, and the uploaded file itself is not
                    // written.
                    if (string.IsNullOrEmpty(macAddress))
                    {
                        var activationCode = licenseManager.PELRIMEXLicense.AdditionalAttributes.Get("activation-code");

                        return await ValidateAndIssueLicense(new ValidateAndIssueLicenseModel
                        {
                            ActivationCode = activationCode
                        });
                    }
                }

                // This runs when parsing failed or when the license already carries a MAC.
                // Validity is determined from the text again, independent of the LicenseManager
                // load above.
                var licenseStatus = LicenseHelper.GetLicenseStatusFromText(licenseData);

                if (licenseStatus.IsValid)
                {
                    string licenseFolderPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "License");

                    if (!Directory.Exists(licenseFolderPath))
                    {
                        Directory.CreateDirectory(licenseFolderPath);
                    }

                    string licensePath = Path.Combine(licenseFolderPath, "License.lic");
                    // The original uploaded bytes are written, not the decoded text, replacing any
                    // existing License.lic.
                    File.WriteAllBytes(licensePath, model.Data);

                    var appInfoCacheKey = "AppInfo";
                    // The cached "AppInfo" entry is removed so later reads pick up the new
                    // license.
                    Utility.ClearCache(appInfoCacheKey);
                }

                // An invalid status is still returned as a normal result, with no file written.
                var rs = new ImportLicenseViewModel
                {
                    LoadLicenseStatus = licenseStatus
                };
                _log.Info($"ImportLicense completed. IsValid={rs?.LoadLicenseStatus?.IsValid}, Error={rs?.LoadLicenseStatus?.LicenseError}");
                return rs;
            }
            catch (Exception ex)
            {
                _log.Error("Exception in ImportLicense", ex);
                throw;
            }
        }

        /// <summary>
        /// Failures of expected kinds come back as a result with LicenseError set. Unexpected
        /// exceptions surface as a generic exception.
        /// </summary>
        public async Task<ImportLicenseViewModel> ValidateAndIssueLicense(ValidateAndIssueLicenseModel model)
        {
            // The result is created up front so every early return carries a LicenseStatus object.
            // On those paths only LicenseError is set and the other fields keep their defaults.
            var importLicenseViewModel = new ImportLicenseViewModel
            {
                LoadLicenseStatus = new LicenseStatus()
            };

            try
            {
                // Only the presence of an activation code is logged, not its value.
                _log.Info($"ValidateAndIssueLicense called. ActivationCode provided={!string.IsNullOrEmpty(model?.ActivationCode)}");

                // With no connection the method returns an error result instead of throwing.
                if (!Utility.IsInternetAvailable())
                {
                    importLicenseViewModel.LoadLicenseStatus.LicenseError = "Could not perform this operation due to an internal error. Please check your internet connection and try again.";
                    _log.Warn("ValidateAndIssueLicense aborted: no internet connection.");
                    return importLicenseViewModel;
                }

                HttpClient clientApi = await PELRIMEXLicenseAPIService.GetAuthenticatedHttpClientForPELRIMEXLicenseAPIService().ConfigureAwait(false);

                string serverName = LicenseManager.GetServerName();
                string macAddress = LicenseManager.GetMacAddress();

                // Both server name and MAC are required, and whitespace-only values count as
                // missing.
                if (String.IsNullOrWhiteSpace(serverName) || String.IsNullOrWhiteSpace(macAddress))
                {
                    importLicenseViewModel.LoadLicenseStatus.LicenseError = "Mac Adress or Server Name could not be null or empty.";
                    return importLicenseViewModel;
                }

                // The activation code, MAC address and server name are sent as query-string
                // parameters of a GET request.
                var apiUrl = $"{Settings.Default.PELRIMEXLicenseAPIUrl}api/ProductLicenses/ValidateAndIssueProductLicense?activationCode={model.ActivationCode}&macAddress={macAddress}&serverName={serverName}";
                // The logged URL omits the query string, so the activation code and machine
                // details stay out of the log.
                _log.Info($"Calling ValidateAndIssueLicense API: {Settings.Default.PELRIMEXLicenseAPIUrl}api/ProductLicenses/ValidateAndIssueProductLicense");
                var response = await clientApi.GetAsync(new Uri(apiUrl));
                _log.Info($"ValidateAndIssueLicense API response: StatusCode={(int)response.StatusCode} ({response.ReasonPhrase})");

                // On a non-success status the body is not read, and a generic error message is
                // returned.
                if (!response.IsSuccessStatusCode)
                {
                    importLicenseViewModel.LoadLicenseStatus.LicenseError = "Could not perform this operation due to system error. Please try again or contact technical support.";
                    _log.Warn($"ValidateAndIssueLicense failed HTTP request with status {(int)response.StatusCode} ({response.ReasonPhrase}).");
                    return importLicenseViewModel;
                }

                // .Result waits synchronously for the body to be read.
                var responseBody = response.Content.ReadAsStringAsync().Result;
                _log.Info($"ValidateAndIssueLicense API response body length: {responseBody?.Length ?? 0}");
                var responseModel = JsonConvert.DeserializeObject<ValidateAndIssueLicenseExtModel>(responseBody);

                // On a server-side rejection, the first error code is turned into a message.
                // FirstOrDefault gives null for an empty list, and that null passes through
                // unchanged as the error.
                if (!responseModel.IsValid)
                {
                    string errorMessage = responseModel.ErrorCode.FirstOrDefault();
                    return LoadLicenseStatusFailed(errorMessage);
                }

                // The issued license text is validated locally before anything is saved.
                var licenseStatus = LicenseHelper.GetLicenseStatusFromText(responseModel.Data);
                _log.Info($"License status from issued data: IsValid={licenseStatus.IsValid}, LicenseError={licenseStatus.LicenseError}");

                if (licenseStatus.IsValid)
                {
                    string licenseFolderPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "License");

                    if (!Directory.Exists(licenseFolderPath))
                    {
                        Directory.CreateDirectory(licenseFolderPath);
                    }

                    string licensePath = Path.Combine(licenseFolderPath, "License.lic");
                    // Unlike ImportLicense, this writes the returned text as text, overwriting
                    // License.lic.
                    File.WriteAllText(licensePath, responseModel.Data);
                }

                // The local validation result is returned whether it is valid or not.
                importLicenseViewModel.LoadLicenseStatus = licenseStatus;
                _log.Info($"ValidateAndIssueLicense completed. IsValid={importLicenseViewModel.LoadLicenseStatus.IsValid}, LicenseError={importLicenseViewModel.LoadLicenseStatus.LicenseError}");
            }
            catch (Exception ex)
            {
                _log.Error("Exception in ValidateAndIssueLicense", ex);
                // Any exception is replaced by a generic message. The original details remain only
                // in the log.
                throw new Exception("Sorry, please try again later. This service is currently down.");
            }
            return importLicenseViewModel;
        }

        /// <summary>
        /// Asks the server for fresh license text for the license installed on this machine, then
        /// validates and stores it like ValidateAndIssueLicense does.
        /// </summary>
        public async Task<ImportLicenseViewModel> RefreshLicense()
        {
            var importLicenseViewModel = new ImportLicenseViewModel
            {
                LoadLicenseStatus = new LicenseStatus()
            };

            try
            {
                _log.Info("RefreshLicense called");
                if (!Utility.IsInternetAvailable())
                {
                    importLicenseViewModel.LoadLicenseStatus.LicenseError = "Could not perform this operation due to an internal error. Please check your internet connection and try again.";
                    return importLicenseViewModel;
                }

                var licenseManager = new LicenseManager();

                // If no license loads from the machine, the same internet-related message used
                // above is returned.
                if (!licenseManager.LoadLicenseFromMachine())
                {
                    importLicenseViewModel.LoadLicenseStatus.LicenseError = "Could not perform this operation due to an internal error. Please check your internet connection and try again.";
                    return importLicenseViewModel;
                }

                // The installed license's Id is the only identifier sent to the refresh endpoint.
                string licenseID = licenseManager.PELRIMEXLicense.Id.ToString();

                HttpClient clientApi = await PELRIMEXLicenseAPIService.GetAuthenticatedHttpClientForPELRIMEXLicenseAPIService().ConfigureAwait(false);

                var apiUrl = $"{Settings.Default.PELRIMEXLicenseAPIUrl}api/ProductLicenses/RefreshLicense?productLicenseId={licenseID}";
                var response = await clientApi.GetAsync(new Uri(apiUrl));

                if (!response.IsSuccessStatusCode)
                {
                    importLicenseViewModel.LoadLicenseStatus.LicenseError = "Could not perform this operation due to system error. Please try again or contact technical support.";
                    return importLicenseViewModel;
                }

                var responseBody = response.Content.ReadAsStringAsync().Result;
                var responseModel = JsonConvert.DeserializeObject<ValidateAndIssueLicenseExtModel>(responseBody);

                // Error codes map to messages the same way as during activation.
                if (!responseModel.IsValid)
                {
                    string errorMessage = responseModel.ErrorCode.FirstOrDefault();
                    return LoadLicenseStatusFailed(errorMessage);
                }

                var licenseStatus = LicenseHelper.GetLicenseStatusFromText(responseModel.Data);

                if (licenseStatus.IsValid)
                {
                    string licenseFolderPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "License");

                    if (!Directory.Exists(licenseFolderPath))
                    {
                        Directory.CreateDirectory(licenseFolderPath);
                    }

                    string licensePath = Path.Combine(licenseFolderPath, "License.lic");
                    // A valid refreshed license overwrites the existing file. An invalid one
                    // leaves the current file untouched.
                    File.WriteAllText(licensePath, responseModel.Data);
                }

                importLicenseViewModel.LoadLicenseStatus = licenseStatus;
            }
            catch (Exception ex)
            {
                _log.Error("Exception in RefreshLicense", ex);
                throw new Exception("Sorry, please try again later. This service is currently down.");
            }
            return importLicenseViewModel;
        }

        /// <summary>
        /// Reports whether the installed license is still valid on the server and whether a newer
        /// version is available. It never writes the license file.
        /// </summary>
        public async Task<ImportLicenseViewModel> GetLicenseStatus()
        {
            var importLicenseViewModel = new ImportLicenseViewModel
            {
                LoadLicenseStatus = new LicenseStatus()
            };

            try
            {
                _log.Info("GetLicenseStatus called");
                if (!Utility.IsInternetAvailable())
                {
                    importLicenseViewModel.LoadLicenseStatus.LicenseError = "Could not perform this operation due to an internal error. Please check your internet connection and try again.";
                    return importLicenseViewModel;
                }

                var licenseManager = new LicenseManager();

                if (!licenseManager.LoadLicenseFromMachine())
                {
                    // Here a failed machine load reports a system error, unlike RefreshLicense,
                    // which reports a connection error.
                    importLicenseViewModel.LoadLicenseStatus.LicenseError = "Could not perform this operation due to system error. Please try again or contact technical support.";
                    return importLicenseViewModel;
                }

                // The marker is requested with a null license. A result of 0 short-circuits: the
                // status is reported valid and no server call is made.
                int checkUnlimitedFlagVal = licenseManager.GetUnlimitedFlagValInt(null);
                if (checkUnlimitedFlagVal == 0)
                {
                    importLicenseViewModel.LoadLicenseStatus.IsValid = true;
                    return importLicenseViewModel;
                }

                string licenseID = licenseManager.PELRIMEXLicense.Id.ToString();
                HttpClient clientApi = await PELRIMEXLicenseAPIService.GetAuthenticatedHttpClientForPELRIMEXLicenseAPIService().ConfigureAwait(false);
                var apiUrl = $"{Settings.Default.PELRIMEXLicenseAPIUrl}api/ProductLicenses/GetLicenseStatus?productLicenseID={licenseID}";
                var response = await clientApi.GetAsync(new Uri(apiUrl));

                if (!response.IsSuccessStatusCode)
                {
                    importLicenseViewModel.LoadLicenseStatus.LicenseError = "Could not perform this operation due to system error. Please try again or contact technical support.";
                    return importLicenseViewModel;
                }

                var responseBody = response.Content.ReadAsStringAsync().Result;
                // This endpoint returns a GetLicenseStatusModel, which carries a Status field,
                // instead of license data.
                var responseModel = JsonConvert.DeserializeObject<GetLicenseStatusModel>(responseBody);

                if (!responseModel.IsValid)
                {
                    string errorMessage = responseModel.ErrorCode.FirstOrDefault();
                    return LoadLicenseStatusFailed(errorMessage);
                }

                importLicenseViewModel.LoadLicenseStatus.IsValid = true;
                // IsUpdated is true only when the server status equals Updated. Any other status
                // leaves it false while IsValid stays true.
                importLicenseViewModel.LoadLicenseStatus.IsUpdated = responseModel.Status == LicenseStatusEnum.Updated;
            }
            catch (Exception ex)
            {
                _log.Error("Exception in GetLicenseStatus", ex);
                throw new Exception("Sorry, please try again later. This service is currently down.");
            }
            return importLicenseViewModel;
        }

        /// <summary>
        /// Four known codes are translated into user-facing messages. Any other code, including
        /// null, becomes the error text unchanged, so "ERR_CODE_009" would be shown as is. IsValid
        /// keeps its default value.
        /// </summary>
        private static ImportLicenseViewModel LoadLicenseStatusFailed(string errorMessage)
        {
            switch (errorMessage)
            {
                case "ERR_CODE_001":
                    errorMessage = "Sorry this activation code is invalid. Please try again or contact technical support.";
                    break;
                case "ERR_CODE_002":
                    errorMessage = "Sorry this activation code has already been used. Please try again or contact technical support.";
                    break;
                case "ERR_CODE_003":
                    errorMessage = "Sorry this activation code is expired. Please try again or contact technical support.";
                    break;
                case "ERR_CODE_004":
                    errorMessage = "Sorry this license is not existing in system. Please try again or contact technical support.";
                    break;
            }

            return new ImportLicenseViewModel
            {
                LoadLicenseStatus = new LicenseStatus
                {
                    LicenseError = errorMessage
                }
            };
        }
    }
}
