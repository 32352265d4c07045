/*
 * Extension methods that turn an imported package into Intune publishing data.
 * GetIntuneAppConverter picks a converter from the file extension (.msi, .msix or .intunewin).
 * GetAuthToken gets a Graph access token from deployment credentials. GetPublishProperties reads
 * the import's storage tables, which are lists of column-name-to-value rows joined by OID and
 * Property columns, into a property map plus Win32 rules and return codes. It keeps the properties
 * whose PackageType list names the file's extension, adds the logo table's columns, and hands all
 * rule and return-code rows to the rule builders through GetAppModelPropertyValue.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AdminStudio.ApplicationFramework.Shared.Classes.Intune;
using AdminStudio.Utilities;
using AdminStudio.Utilities.Extensions.File;
using AdminStudio.Utilities.Provider;
using IntunePlugin.Authentication;
using IntunePlugin.Converter;
using IntunePlugin.IntuneWinApp;
using Microsoft.Graph;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PluginInfo;
using Constants = IntunePlugin.IntuneWinApp.Constants;
using Response = PluginInfo.Response;
using Win32LobAppReturnCode = Microsoft.Graph.Win32LobAppReturnCode;
using Win32LobAppRule = Microsoft.Graph.Win32LobAppRule;

namespace IntunePlugin.Extensions
{
    public static class ImportDataExtensions
    {
        /// <summary>
        /// Goes through GetIntuneAppConverter, so an unsupported extension throws
        /// InvalidOperationException here before any conversion starts.
        /// </summary>
        public static ASIntuneMobileApp GetASIntuneLobMobileApp(this IImportData importData)
        {
            var intuneMsiLobAppConverter = GetIntuneAppConverter(importData);
            return intuneMsiLobAppConverter.MobileAppConvert();
        }

        /// <summary>
        /// True only for .msi, .msix and .intunewin names, compared without regard to case; every
        /// other extension maps to PackageType.None and gives false.
        /// </summary>
        public static bool IsSupportedType(this IImportData importData)
        {
            var packageType = GetMobileAppType(importData.FileName);
            var isSupported = packageType.In(PackageType.WindowsInstaller, PackageType.Msix, PackageType.Intunewin);
            return isSupported;
        }

        public static IIntuneAppConverter GetIntuneAppConverter(this IImportData importData)
        {
            var appType = GetMobileAppType(importData.FileName);

            switch (appType)
            {
                case PackageType.WindowsInstaller:
                    return new IntuneMsiLobAppConverter(importData);
                case PackageType.Msix:
                    return new IntuneMsixLobAppConverter(importData);
                case PackageType.Intunewin:
                    return new IntunewinLobAppConverter(importData);
                default:
                    throw new InvalidOperationException($"Type {appType} not supported.");
            }
        }

        /// <summary>
        /// Returns the access token and the base URI of the Azure environment held by the auth
        /// context. SetCustomData runs before GraphApiAuthContext.Create, so the tenant fields
        /// parsed from SiteName are already in CustomData when the context is built. The async
        /// token request is run synchronously, and a failed response is rethrown as an Exception
        /// carrying its error message.
        /// </summary>
        public static Tuple<string, string> GetAuthToken(this DeploymentCredentials credentials)
        {
            credentials.ThrowIfNull(nameof(DeploymentCredentials));
            credentials.SetCustomData();
            var authContext = GraphApiAuthContext.Create(credentials);
            var graphApiAuthClient = new GraphApiAuthClient();

            var response = AsyncExecutor.RunSync(() => graphApiAuthClient.GetAccessTokenAsync(authContext)).Cast<AuthResponse>();

            if (!response.Success)
            {
                throw new Exception(response.ErrorMessage);
            }

            return Tuple.Create(response.AuthToken, authContext.AzureEnvironmentType.BaseUri);
        }

        /// <summary>
        /// SiteName must hold a JSON object of string pairs, which are merged into CustomData; keys
        /// already present keep their existing value, so repeated calls add nothing.
        /// </summary>
        public static void SetCustomData(this DeploymentCredentials credentials)
        {
            credentials.CustomData.ThrowIfNull("CustomData not initialized.");
            var tenantInfo = JObject.Parse(credentials.SiteName).ToObject<Dictionary<string, string>>();
            foreach (var info in tenantInfo)
            {
                if (!credentials.CustomData.ContainsKey(info.Key))
                {
                    credentials.CustomData.Add(info.Key, info.Value);
                }
            }
        }

        public static string GetFileName(string path)
        {
            return Path.GetFileName(path);
        }

        public static PackageType GetMobileAppType(this IImportData importData)
        {
            return GetMobileAppType(importData.FileName);
        }

        /// <summary>
        /// Lower-cased extension without its dot, e.g. "Setup.MSI" gives "msi", the form compared
        /// against the PackageType lists in the property table.
        /// </summary>
        public static string GetFileExtension(this IImportData importData)
        {
            return Path.GetExtension(importData.FileName)?.ToLower().Remove(0, 1);
        }

        /// <summary>
        /// The extension is lower-cased first, so "App.MSIX" yields Msix; an unknown extension or
        /// none at all gives None rather than an exception.
        /// </summary>
        public static PackageType GetMobileAppType(string fileName)
        {
            fileName.ThrowIfNullOrEmpty(nameof(fileName));
            var extension = Path.GetExtension(fileName)?.ToLower();

            switch (extension)
            {
                case ".msi":
                    return PackageType.WindowsInstaller;
                case ".msix":
                    return PackageType.Msix;
                case ".intunewin":
                    return PackageType.Intunewin;
                default:
                    return PackageType.None;
            }
        }

        /// <summary>
        /// Returns the property map, the rules and the return codes. If either the property table
        /// or the value table is absent, it returns an empty map and empty lists without reading
        /// the image or app model tables.
        /// </summary>
        public static Tuple<IntuneAppPropertyMap, List<Win32LobAppRule>,
            List<Win32LobAppReturnCode>>
            GetPublishProperties(this IImportData data)
        {
            var intuneProperties = new IntuneAppPropertyMap();
            data.Storage.TryGetValue(Constants.Tables.PropertyTable, out var intunePropertyTable);
            data.Storage.TryGetValue(Constants.Tables.PropertyValueTable,
                out var intunePropertyValueTable);
            if (intunePropertyTable == null || intunePropertyValueTable == null)
            {
                return Tuple.Create<IntuneAppPropertyMap, List<Win32LobAppRule>, List<Win32LobAppReturnCode>>(
                    intuneProperties, new List<Win32LobAppRule>(), new List<Win32LobAppReturnCode>());
            }

            // Each property row becomes a tuple of Name, Value and the comma-split PackageType
            // list. Only rows whose list contains the current extension are kept, e.g.
            // "msi,intunewin" is kept for app.intunewin.
            var propertyValues = ((List<Dictionary<string, object>>)intunePropertyTable.Rows).Select(property =>
                    GetPropertyValue(property, intunePropertyValueTable))
                .Where(x => x.Item3.Contains(data.GetFileExtension(), StringComparer.CurrentCultureIgnoreCase));

            // Dictionary.Add throws on a repeated key, so each kept property name must appear only
            // once.
            foreach (var propertyValue in propertyValues)
            {
                intuneProperties.Add(propertyValue.Item1, propertyValue.Item2);
            }

            data.Storage.TryGetValue(Constants.Tables.ImageTable,
                out var intunePackageLogoTable);
            // The logo table is optional; when it is absent, no image properties are added.
            AddImageProperties(intuneProperties, intunePackageLogoTable);

            StorageSpecification intunewinAppModelStorage = null;
            data.Storage.TryGetValue(Constants.Tables.AppModelPropertyValueTable, out intunewinAppModelStorage);

            // Rules and return codes are built from the whole property table, not from the
            // extension-filtered set above.
            var (rule, returnCode) =
                GetAppModelPropertyValue(intunePropertyTable, intunePropertyValueTable, intunewinAppModelStorage);
            return Tuple.Create<IntuneAppPropertyMap, List<Win32LobAppRule>, List<Win32LobAppReturnCode>>(
                intuneProperties, rule, returnCode);
        }

        /// <summary>
        /// Reads only the first row of the logo table. Each column becomes a property: the "Image"
        /// bytes are Base64-encoded and every other value goes through ToString. A column whose
        /// name matches an existing property makes Add throw.
        /// </summary>
        private static void AddImageProperties(IntuneAppPropertyMap properties, StorageSpecification intunePackageLogoTable)
        {
            if (intunePackageLogoTable != null)
            {
                foreach (var value in ((List<Dictionary<string, object>>)intunePackageLogoTable.Rows)[0])
                {
                    properties.Add(value.Key, value.Key.Equals("Image")
                        ? Convert.ToBase64String((byte[])value.Value)
                        : value.Value.ToString());
                }
            }
        }

        /// <summary>
        /// OID of the first deployment type row, or -1 when the table is absent or empty.
        /// </summary>
        public static int GetDeploymentTypeId(this IImportData data)
        {
            data.Storage.TryGetValue(Constants.Tables.DeploymentTypeTable, out var deploymentTypeTable);

            if (deploymentTypeTable != null && ((List<Dictionary<string, object>>)deploymentTypeTable.Rows).Count > 0)
            {
                return Convert.ToInt32(((List<Dictionary<string, object>>)deploymentTypeTable.Rows)[0]["OID"]);
            }

            return -1;
        }

        /// <summary>
        /// A non-msiexec command line is returned trimmed and unchanged; one that starts with
        /// msiexec, in any case, is passed to CommandProvider.GetCommandLineArgs and that result is
        /// returned.
        /// </summary>
        public static string GetPackageFeedCommandline(this IImportData data)
        {
            if (!data.ImportProperties.ContainsKey("InstallCommandLine"))
            {
                return string.Empty;
            }

            var commandline = data.ImportProperties["InstallCommandLine"].Trim();
            if (!commandline.StartsWith("msiexec", StringComparison.InvariantCultureIgnoreCase))
            {
                return commandline;
            }

            return CommandProvider.GetCommandLineArgs(commandline);
        }

        public static string GetInstallCommandLine(this IImportData data)
        {
            // The command line is used only when an original MSI file name is recorded; otherwise
            // the result is empty.
            if (!data.OriginalMSIFileName.IsNullOrEmpty())
            {
                return data.GetPackageFeedCommandline().Trim();
            }

            return string.Empty;
        }

        /// <summary>
        /// Null when the key is absent.
        /// </summary>
        public static object GetPropertyValue(IReadOnlyDictionary<string, object> dict, string key)
        {
            dict.TryGetValue(key, out var value);
            return value;
        }

        /// <summary>
        /// Returns the named column from the first row that holds the exact key/value pair. Values
        /// are compared with Equals on the boxed objects, so their types must agree: a boxed int 5
        /// does not match a boxed long 5.
        /// </summary>
        static object GetValue(IEnumerable<Dictionary<string, object>> dictColl, KeyValuePair<string, object> keyVal, string key)
        {
            object value = null;
            dictColl.FirstOrDefault(x => x.Contains(keyVal))?.TryGetValue(key, out value);
            return value;
        }

        public static string GetAppModelPropertyValue(IReadOnlyDictionary<string, string> dict, string key)
        {
            dict.TryGetValue(key, out var value);
            return value;
        }

        /// <summary>
        /// The value is found by looking up the value-table row whose Property equals this row's
        /// OID.
        /// </summary>
        static Tuple<string, string, List<string>> GetPropertyValue(IReadOnlyDictionary<string, object> property, ICustomStorage intunePropertyValueTable)
        {
            var propertyName = Convert.ToString(GetPropertyValue(property, "Name"));
            var fileExtension = GetPropertyValue(property, "PackageType").ToString().Split(',').ToList();
            var value = Convert.ToString(GetValue((List<Dictionary<string, object>>)intunePropertyValueTable.Rows,
                new KeyValuePair<string, object>("Property", GetPropertyValue(property, "OID")), "Value"));
            return new Tuple<string, string, List<string>>(propertyName, value, fileExtension);
        }

        /// <summary>
        /// First collects the OID and name of each rule or return-code property. Then every value
        /// row is offered to every builder for each such property. Each builder checks that the
        /// row's Property equals the OID and that the name is its own kind, so only the matching
        /// builder adds to the lists.
        /// </summary>
        static Tuple<List<Win32LobAppRule>, List<Win32LobAppReturnCode>>
            GetAppModelPropertyValue(ICustomStorage intunePropertyTable, ICustomStorage intunePropertyValueTable, ICustomStorage intunewinAppModelStorage)
        {
            var properties = new Dictionary<int, string>();
            var propertyTable = (List<Dictionary<string, object>>)intunePropertyTable.Rows;
            foreach (var property in propertyTable)
            {
                var propertyName = Convert.ToString(GetPropertyValue(property, "Name"));
                // The double negative keeps the names that appear in the rule and return-code
                // list.
                if (!IsNotAppModelProperty(propertyName))
                {
                    // Add throws if two such properties share an OID.
                    properties.Add(Convert.ToInt32(GetPropertyValue(property, "OID")), propertyName);
                }
            }

            var rules = new List<Win32LobAppRule>();
            var returnCodes = new List<Win32LobAppReturnCode>();
            foreach (var mapValue in properties)
            {
                foreach (Dictionary<string, object> row in (List<Dictionary<string, object>>)intunePropertyValueTable.Rows)
                {
                    FileRule.Add(intunewinAppModelStorage, row, mapValue, rules);
                    RegistryAppRule.Add(intunewinAppModelStorage, row, mapValue, rules);
                    ScriptAppRule.Add(intunewinAppModelStorage, row, mapValue, rules);
                    DetectionRule.AddCustomDetectionScript(intunewinAppModelStorage, row, mapValue, rules);
                    DetectionRule.AddMsiDetectionRule(intunewinAppModelStorage, row, mapValue, rules);
                    ReturnCode.Add(row, mapValue, returnCodes);
                }
            }

            return Tuple.Create(rules, returnCodes);
        }

        /// <summary>
        /// The enum names come from ToString, so DetectionRuleType.RegistryKey is matched against
        /// the text "RegistryKey".
        /// </summary>
        static bool IsNotAppModelProperty(string propertyName)
        {
            return !propertyName.In(RequirementRuleType.File.ToString(), RequirementRuleType.Registry.ToString(),
                RequirementRuleType.Script.ToString(), "CustomDetectionScript",
                DetectionRuleType.File.ToString(), DetectionRuleType.RegistryKey.ToString(),
                DetectionRuleType.Msi.ToString(), IntunePropertyIndex.Failed.ToString(),
                IntunePropertyIndex.HardReboot.ToString(), IntunePropertyIndex.SoftReboot.ToString(),
                IntunePropertyIndex.Retry.ToString(), IntunePropertyIndex.Success.ToString());
        }
    }
}
