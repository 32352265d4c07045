/*
 * Mirrors the package JSON that JsonHelper.GetSvmData parses, mapping snake_case keys onto public
 * fields and properties, both of which Json.NET reads and writes. Most members carry
 * NullValueHandling.Ignore, so a JSON null leaves the member at its initial value instead of
 * overwriting it. IntuneJsonBuilder keeps one instance and passes it to SvmDataConverter for each
 * conversion.
 */
namespace IntunePlugin.Converter
{
    using System;
    using System.Collections.Generic;
    using Welrotec.PatchPublisher.Core.Model.Intune;
    using Welrotec.PatchPublisher.Core.Model.SPS;
    using Newtonsoft.Json;

    public class SvmData
    {
        public SvmData()
        {
            // Because "package_paths" ignores nulls, the list stays empty and non-null when the
            // key is missing or null, so callers can iterate it without a null check.
            PackagePaths = new List<PackagePath>();
        }

        [JsonProperty("filename", NullValueHandling = NullValueHandling.Ignore)]
        public string ApplicationName { get; set; }

        [JsonProperty("product_id")]
        public string ProductId;

        [JsonProperty("filename_extracted", NullValueHandling = NullValueHandling.Ignore)]
        public string ExtractedFilepath { get; set; }

        [JsonProperty("product_code")]
        public string ProductCode;

        [JsonProperty("product_source", NullValueHandling = NullValueHandling.Ignore)]
        public string ProductSource;

        [JsonProperty("root_extracted_folder", NullValueHandling = NullValueHandling.Ignore)]
        public string RootExtractedFolder { get; set; }

        [JsonProperty("product_name", NullValueHandling = NullValueHandling.Ignore)]
        public string ProductName;

        [JsonProperty("package_name", NullValueHandling = NullValueHandling.Ignore)]
        public string DisplayName { get; set; }

        [JsonProperty("package_description", NullValueHandling = NullValueHandling.Ignore)]
        public string Description { get; set; }

        [JsonProperty("registry_name", NullValueHandling = NullValueHandling.Ignore)]
        public string RegistryName;

        [JsonProperty("registry_version", NullValueHandling = NullValueHandling.Ignore)]
        public string RegistryVersion;

        [JsonProperty("registry_path", NullValueHandling = NullValueHandling.Ignore)]
        public string RegistryPath;

        [JsonProperty("template_id")]
        public string TemplateId;

        /// <summary>
        /// Guid is not nullable: a missing "package_id" leaves Guid.Empty, while an explicit null
        /// or malformed value fails the whole parse, and JsonHelper then returns an empty SvmData.
        /// </summary>
        [JsonProperty("package_id")]
        public Guid PackageGuid { get; set; }

        [JsonProperty("sha1")]
        public string PackageSha1Hash;

        [JsonProperty("task_id")]
        public string TaskId;

        [JsonProperty("wizard_id")]
        public string WizardId;

        [JsonProperty("vpm_id")]
        public string VpmId { get; set; }

        [JsonProperty("architecture", NullValueHandling = NullValueHandling.Ignore)]
        public string Architecture { get; set; }

        [JsonProperty("package_paths", NullValueHandling = NullValueHandling.Ignore)]
        public IList<PackagePath> PackagePaths { get; set; }

        [JsonProperty("minimum_version", NullValueHandling = NullValueHandling.Ignore)]
        public string MinimumVersion { get; set; }

        [JsonProperty("special_minimum_version", NullValueHandling = NullValueHandling.Ignore)]
        public string MinInstalledVersion { get; set; }

        [JsonProperty("patched_version", NullValueHandling = NullValueHandling.Ignore)]
        public string PatchedVersion { get; set; }

        [JsonProperty("special_version", NullValueHandling = NullValueHandling.Ignore)]
        public string ApplicationVersion { get; set; }


        [JsonProperty("package_arguments", NullValueHandling = NullValueHandling.Ignore)]
        public string InstallCommandLine { get; set; }

        [JsonProperty("uninstall_string", NullValueHandling = NullValueHandling.Ignore)]
        public string UninstallCommandLine { get; set; }

        /// <summary>
        /// Each element must convert to long; an element that cannot, such as a non-numeric string,
        /// fails the whole parse in the same way.
        /// </summary>
        [JsonProperty("special_handlers", NullValueHandling = NullValueHandling.Ignore)]
        public long[] DeviceRestart { get; set; }

        [JsonProperty("galmevik_custom_naming", NullValueHandling = NullValueHandling.Ignore)]
        public string GalmevikCustomNaming { get; set; }

        [JsonProperty("vendor_name", NullValueHandling = NullValueHandling.Ignore)]
        public string Publisher { get; set; }

        /// <summary>
        /// With nulls ignored and bool defaulting to false, a missing or null "always_installable"
        /// reads as false.
        /// </summary>
        [JsonProperty("always_installable", NullValueHandling = NullValueHandling.Ignore)]
        public bool AlwaysInstallable { get; set; }

        [JsonProperty("assignment_connections", NullValueHandling = NullValueHandling.Ignore)]
        public List<IntuneAssignmentsModel> AssignmentConnections { get; set; }

        [JsonProperty("additional_packages", NullValueHandling = NullValueHandling.Ignore)]
        public List<AdditionalPackage> AdditionalPackages { get; set; }

        /// <summary>
        /// True when "vpm_id" is missing, null or empty; any non-empty value makes this false.
        /// </summary>
        public bool IsSpsPackage => string.IsNullOrEmpty(VpmId);
    }
}
