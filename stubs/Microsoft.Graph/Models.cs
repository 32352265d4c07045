// Models and enums of the Microsoft Graph client replacement (see GraphServiceClient.cs): Graph's JSON
// names, nulls left out, enums as camelCase strings, derived types carrying their "@odata.type".
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Serialization;

namespace Microsoft.Graph
{
    [JsonObject(ItemNullValueHandling = NullValueHandling.Ignore)]
    public class Entity
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("@odata.type")]
        public string ODataType { get; set; }
    }

    public class MobileApp : Entity
    {
        [JsonProperty("displayName")]
        public string DisplayName { get; set; }

        [JsonProperty("description")]
        public string Description { get; set; }

        [JsonProperty("publisher")]
        public string Publisher { get; set; }

        [JsonProperty("isFeatured")]
        public bool? IsFeatured { get; set; }

        [JsonProperty("privacyInformationUrl")]
        public string PrivacyInformationUrl { get; set; }

        [JsonProperty("informationUrl")]
        public string InformationUrl { get; set; }

        [JsonProperty("owner")]
        public string Owner { get; set; }

        [JsonProperty("developer")]
        public string Developer { get; set; }

        [JsonProperty("notes")]
        public string Notes { get; set; }
    }

    public class MobileLobApp : MobileApp
    {
        [JsonProperty("committedContentVersion")]
        public string CommittedContentVersion { get; set; }

        [JsonProperty("fileName")]
        public string FileName { get; set; }
    }

    public class Win32LobApp : MobileLobApp
    {
        public Win32LobApp()
        {
            ODataType = "#microsoft.graph.win32LobApp";
        }

        [JsonProperty("installCommandLine")]
        public string InstallCommandLine { get; set; }

        [JsonProperty("uninstallCommandLine")]
        public string UninstallCommandLine { get; set; }

        [JsonProperty("applicableArchitectures")]
        public WindowsArchitecture? ApplicableArchitectures { get; set; }

        [JsonProperty("minimumSupportedWindowsRelease")]
        public string MinimumSupportedWindowsRelease { get; set; }

        [JsonProperty("setupFilePath")]
        public string SetupFilePath { get; set; }

        [JsonProperty("rules")]
        public IEnumerable<Win32LobAppRule> Rules { get; set; }

        [JsonProperty("installExperience")]
        public Win32LobAppInstallExperience InstallExperience { get; set; }

        [JsonProperty("returnCodes")]
        public IEnumerable<Win32LobAppReturnCode> ReturnCodes { get; set; }
    }

    [JsonObject(ItemNullValueHandling = NullValueHandling.Ignore)]
    public class Win32LobAppRule
    {
        [JsonProperty("@odata.type")]
        public string ODataType { get; set; }

        [JsonProperty("ruleType")]
        public Win32LobAppRuleType? RuleType { get; set; }
    }

    public class Win32LobAppPowerShellScriptRule : Win32LobAppRule
    {
        public Win32LobAppPowerShellScriptRule()
        {
            ODataType = "#microsoft.graph.win32LobAppPowerShellScriptRule";
        }

        [JsonProperty("displayName")]
        public string DisplayName { get; set; }

        [JsonProperty("enforceSignatureCheck")]
        public bool? EnforceSignatureCheck { get; set; }

        [JsonProperty("runAs32Bit")]
        public bool? RunAs32Bit { get; set; }

        [JsonProperty("runAsAccount")]
        public RunAsAccountType? RunAsAccount { get; set; }

        [JsonProperty("scriptContent")]
        public string ScriptContent { get; set; }

        [JsonProperty("operationType")]
        public Win32LobAppPowerShellScriptRuleOperationType? OperationType { get; set; }

        [JsonProperty("operator")]
        public Win32LobAppRuleOperator? Operator { get; set; }

        [JsonProperty("comparisonValue")]
        public string ComparisonValue { get; set; }
    }

    public class Win32LobAppRegistryRule : Win32LobAppRule
    {
        public Win32LobAppRegistryRule()
        {
            ODataType = "#microsoft.graph.win32LobAppRegistryRule";
        }

        [JsonProperty("keyPath")]
        public string KeyPath { get; set; }

        [JsonProperty("operationType")]
        public Win32LobAppRegistryRuleOperationType? OperationType { get; set; }
    }

    [JsonObject(ItemNullValueHandling = NullValueHandling.Ignore)]
    public class Win32LobAppInstallExperience
    {
        [JsonProperty("runAsAccount")]
        public RunAsAccountType? RunAsAccount { get; set; }

        [JsonProperty("deviceRestartBehavior")]
        public Win32LobAppRestartBehavior? DeviceRestartBehavior { get; set; }
    }

    [JsonObject(ItemNullValueHandling = NullValueHandling.Ignore)]
    public class Win32LobAppReturnCode
    {
        [JsonProperty("returnCode")]
        public int? ReturnCode { get; set; }

        [JsonProperty("type")]
        public Win32LobAppReturnCodeType? Type { get; set; }
    }

    public class MobileAppContentFile : Entity
    {
        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("size")]
        public long? Size { get; set; }

        [JsonProperty("sizeEncrypted")]
        public long? SizeEncrypted { get; set; }

        [JsonProperty("manifest")]
        public byte[] Manifest { get; set; }

        [JsonProperty("isDependency")]
        public bool? IsDependency { get; set; }

        [JsonProperty("uploadState")]
        public MobileAppContentFileUploadState? UploadState { get; set; }

        [JsonProperty("azureStorageUri")]
        public string AzureStorageUri { get; set; }
    }

    public class MobileAppCategory : Entity
    {
        [JsonProperty("displayName")]
        public string DisplayName { get; set; }
    }

    public class MobileAppAssignment : Entity
    {
        [JsonProperty("intent")]
        public InstallIntent? Intent { get; set; }

        [JsonProperty("target")]
        public DeviceAndAppManagementAssignmentTarget Target { get; set; }

        [JsonProperty("settings")]
        public MobileAppAssignmentSettings Settings { get; set; }
    }

    public class MobileAppAssignmentSettings
    {
    }

    [JsonObject(ItemNullValueHandling = NullValueHandling.Ignore)]
    public class DeviceAndAppManagementAssignmentTarget
    {
        [JsonProperty("@odata.type")]
        public string ODataType { get; set; }
    }

    public class AllLicensedUsersAssignmentTarget : DeviceAndAppManagementAssignmentTarget
    {
        public AllLicensedUsersAssignmentTarget()
        {
            ODataType = "#microsoft.graph.allLicensedUsersAssignmentTarget";
        }
    }

    public class AllDevicesAssignmentTarget : DeviceAndAppManagementAssignmentTarget
    {
        public AllDevicesAssignmentTarget()
        {
            ODataType = "#microsoft.graph.allDevicesAssignmentTarget";
        }
    }

    public class GroupAssignmentTarget : DeviceAndAppManagementAssignmentTarget
    {
        public GroupAssignmentTarget()
        {
            ODataType = "#microsoft.graph.groupAssignmentTarget";
        }

        [JsonProperty("groupId")]
        public string GroupId { get; set; }
    }

    public class ExclusionGroupAssignmentTarget : GroupAssignmentTarget
    {
        public ExclusionGroupAssignmentTarget()
        {
            ODataType = "#microsoft.graph.exclusionGroupAssignmentTarget";
        }
    }

    /// <summary>
    /// Graph's installIntent also has availableWithoutEnrollment (3), which this stub lacks.
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter), typeof(CamelCaseNamingStrategy))]
    public enum InstallIntent
    {
        Available = 0,
        Required = 1,
        Uninstall = 2
    }

    /// <summary>
    /// Graph also defines arm (4) and neutral (8); this stub stops at x64.
    /// </summary>
    [Flags]
    [JsonConverter(typeof(StringEnumConverter), typeof(CamelCaseNamingStrategy))]
    public enum WindowsArchitecture
    {
        None = 0,
        X86 = 1,
        X64 = 2
    }

    /// <summary>
    /// Graph's runAsAccountType also has user (1); this stub has only system.
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter), typeof(CamelCaseNamingStrategy))]
    public enum RunAsAccountType
    {
        System = 0
    }

    /// <summary>
    /// Graph defines basedOnReturnCode (0) and allow (1) ahead of these; this stub keeps only
    /// suppress and force, with Graph's numbers.
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter), typeof(CamelCaseNamingStrategy))]
    public enum Win32LobAppRestartBehavior
    {
        suppress = 2,
        force = 3
    }

    /// <summary>
    /// Graph also has failed (0), which this stub lacks.
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter), typeof(CamelCaseNamingStrategy))]
    public enum Win32LobAppReturnCodeType
    {
        success = 1,
        softReboot = 2,
        hardReboot = 3,
        retry = 4
    }

    [JsonConverter(typeof(StringEnumConverter), typeof(CamelCaseNamingStrategy))]
    public enum Win32LobAppRuleType
    {
        detection = 0,
        requirement = 1
    }

    [JsonConverter(typeof(StringEnumConverter), typeof(CamelCaseNamingStrategy))]
    public enum Win32LobAppPowerShellScriptRuleOperationType
    {
        notConfigured = 0,
        @string = 1
    }

    [JsonConverter(typeof(StringEnumConverter), typeof(CamelCaseNamingStrategy))]
    public enum Win32LobAppRuleOperator
    {
        notConfigured = 0,
        equal = 1
    }

    /// <summary>
    /// Graph defines notConfigured, exists, doesNotExist, string, integer and version (0 to 5);
    /// this stub has only doesNotExist, with its number 2.
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter), typeof(CamelCaseNamingStrategy))]
    public enum Win32LobAppRegistryRuleOperationType
    {
        doesNotExist = 2
    }

    /// <summary>
    /// Graph also has success, transientError, error and unknown (0 to 3) and commitFileTimedOut
    /// (303). In this stub, a response carrying any of these makes the string enum converter throw
    /// instead of giving a value.
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter), typeof(CamelCaseNamingStrategy))]
    public enum MobileAppContentFileUploadState
    {
        AzureStorageUriRequestSuccess = 100,
        AzureStorageUriRequestPending = 101,
        AzureStorageUriRequestFailed = 102,
        AzureStorageUriRenewalSuccess = 200,
        AzureStorageUriRenewalPending = 201,
        AzureStorageUriRenewalFailed = 202,
        CommitFileSuccess = 300,
        CommitFilePending = 301,
        CommitFileFailed = 302
    }
}
