/*
 * Tests how IntuneJsonBuilder turns a package's JSON description into an IntuneWin32MobileApp.
 * Each case starts from the same baseline JSON, changes a few fields, builds the app from a fresh
 * source file and checks one area. The areas are the install command, architecture, restart
 * behaviour, publisher, description, and the detection, requirement and registry rules, whose
 * PowerShell scripts are decoded and searched for expected text.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using IntunePlugin.Converter;
using IntunePlugin.Lob.Win32;
using Microsoft.Graph;
using Newtonsoft.Json.Linq;
using Xunit;

namespace IntunePlugin.Tests
{
    public class SvmDataConverterTests
    {
        /// <summary>
        /// Expected again verbatim in the description and in the registry rule key paths.
        /// </summary>
        internal const string PackageGuid = "0f8fad5b-d9cb-469f-a165-70867728950e";

        /// <summary>
        /// The baseline package description; the file name parameter keeps the JSON and the source
        /// file names in step for msi and extracted cases.
        /// </summary>
        internal static JObject SvmJson(string fileName = "setup.exe")
        {
            return JObject.FromObject(new
            {
                filename = fileName,
                product_id = "1234",
                vpm_id = "vpm-7",
                package_name = "Test App 2.0",
                vendor_name = "Test Vendor",
                architecture = "only64",
                package_id = PackageGuid,
                package_paths = new[] { new { csidls = new[] { 0x26 }, path_data = "\\Test App\\app.exe" } },
                minimum_version = "1.0",
                patched_version = "2.0",
                package_arguments = "/S",
                uninstall_string = "uninstall.exe /S",
                special_handlers = new[] { 0 },
                galmevik_custom_naming = "0",
                always_installable = false,
                assignment_connections = new object[0],
                additional_packages = new object[0]
            });
        }

        /// <summary>
        /// A package from the vendor's catalogue, whose scripts also look for its registry entry and version.
        /// </summary>
        private static void Redmond(JObject svm)
        {
            svm["product_source"] = "Redmond";
            svm["registry_name"] = "Test App";
            svm["registry_version"] = "10.0";
        }

        internal static string SourceFile(string fileName = "setup.exe")
        {
            // Each call makes its own random temp folder, so the detection scripts written beside
            // the source never collide between cases.
            var folder = System.IO.Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
            var sourceFile = Path.Combine(folder, fileName);
            File.WriteAllText(sourceFile, "installer");
            return sourceFile;
        }

        /// <summary>
        /// Applies the optional change to the baseline before building, so each case states only
        /// what differs.
        /// </summary>
        private static IntuneWin32MobileApp Convert(Action<JObject> change = null, string extension = ".exe", string fileName = "setup.exe")
        {
            var svm = SvmJson(fileName);
            change?.Invoke(svm);
            return new IntuneJsonBuilder(svm.ToString()).GetIntuneJson(SourceFile(fileName), extension);
        }

        private static string Decode(Win32LobAppRule rule)
        {
            // Only PowerShell script rules can be decoded; the cast throws for registry rules.
            return Encoding.UTF8.GetString(System.Convert.FromBase64String(((Win32LobAppPowerShellScriptRule)rule).ScriptContent));
        }

        [Fact]
        public void MalformedSvmJsonGivesEmptySvmData()
        {
            // Unparseable JSON must not throw from the constructor and must still leave a non-null
            // _svmData.
            Assert.NotNull(new IntuneJsonBuilder("{ not json")._svmData);
        }

        [Fact]
        public void InstallCommandFollowsThePackageKind()
        {
            // Without vpm_id the command is sps.exe with the arguments. With it, the quoted file
            // name plus the arguments is used. An extracted file is given relative to its
            // \extracted\ prefix, so "\extracted\layout\setup.exe" becomes "layout\setup.exe", and
            // an .msi gets the arguments alone.
            Assert.Equal("sps.exe /S", Convert(svm => svm.Remove("vpm_id")).InstallCommandLine);
            Assert.Equal("\"setup.exe\" /S", Convert().InstallCommandLine);
            Assert.Equal("\"layout\\setup.exe\" /S", Convert(svm => svm["filename_extracted"] = "\\extracted\\layout\\setup.exe", fileName: "app.sfx.exe").InstallCommandLine);
            Assert.Equal("/qn", Convert(svm => svm["package_arguments"] = "/qn", ".msi", "app.msi").InstallCommandLine);
        }

        [Fact]
        public void ArchitectureRestartPublisherAndDescriptionComeFromTheSvmData()
        {
            // only64 gives X64, only32 gives X86, and both32and64 gives None.
            Assert.Equal(WindowsArchitecture.X64, Convert().ApplicableArchitectures);
            Assert.Equal(WindowsArchitecture.X86, Convert(svm => svm["architecture"] = "only32").ApplicableArchitectures);
            Assert.Equal(WindowsArchitecture.None, Convert(svm => svm["architecture"] = "both32and64").ApplicableArchitectures);

            Assert.Equal(Win32LobAppRestartBehavior.suppress, Convert().InstallExperience.DeviceRestartBehavior);
            // The baseline special_handlers list [0] gives suppress; a list holding 3 gives force.
            Assert.Equal(Win32LobAppRestartBehavior.force, Convert(svm => svm["special_handlers"] = new JArray(3)).InstallExperience.DeviceRestartBehavior);

            Assert.Equal("Test Vendor", Convert().Publisher);
            Assert.Equal("Galmevik", Convert(svm => svm["galmevik_custom_naming"] = "1").Publisher);

            // The creation-date line changes on every run, so it is filtered out before the
            // remaining lines are compared in order.
            var description = Convert().Description.Split(new[] { "\r\n" }, StringSplitOptions.None);
            Assert.Equal(new[] { "Made by Welrotec Patch Publisher", "csi_product_id:1234", "csi_version:2.0", "csi_vpm_id:vpm-7", "csi_arch:only64", "csi_package_guid:" + PackageGuid },
                description.Where(line => !line.StartsWith("csi_creation_date:")));
            // Without product_id, the second description line names a custom package instead of
            // csi_product_id.
            Assert.Equal("No product id- Custom Package", Convert(svm => svm.Remove("product_id")).Description.Split('\r')[1].Trim());
        }

        [Fact]
        public void DetectionScriptIsWrittenBesideTheSourceAndBecomesTheDetectionRule()
        {
            var sourceFile = SourceFile();
            var app = new IntuneJsonBuilder(SvmJson().ToString()).GetIntuneJson(sourceFile, ".exe");

            // The script is written to an Intune folder beside the source file and named after it,
            // so setup.exe yields setup.ps1; the rule carries the same text in base64.
            var scriptFile = Path.Combine(Path.GetDirectoryName(sourceFile), "Intune", "setup.ps1");
            var detection = Assert.Single(app.Rules);
            Assert.Equal(Win32LobAppRuleType.detection, detection.RuleType);
            Assert.Equal(File.ReadAllText(scriptFile), Decode(detection));
            Assert.Contains("$paths = @(\"$env:ProgramFiles\\Test App\\app.exe\")", Decode(detection));
            Assert.Contains("$maximum_version = \"2.0\"", Decode(detection));
            Assert.Contains("if($fileExists){", Decode(detection));

            // With the catalogue fields set, the script also compares the registry DisplayVersion
            // with registry_version, for exe and msi packages alike.
            Assert.Contains("[version]$_.DisplayVersion -lt [version]\"10.0\"", Decode(Convert(Redmond).Rules.Single()));
            Assert.Contains("[version]$_.DisplayVersion -lt [version]\"10.0\"", Decode(Convert(Redmond, ".msi", "app.msi").Rules.Single()));
        }

        [Fact]
        public void RequirementScriptOnlyForRequiredPackagesThatAreNotAlwaysInstallable()
        {
            var required = new JArray(JObject.FromObject(new { Intent = 1, GroupCategory = 1 }));

            // A required assignment adds a requirement script rule whose output is compared as a
            // string with "Applicable".
            var rule = (Win32LobAppPowerShellScriptRule)Convert(svm => svm["assignment_connections"] = required).Rules.Single(r => r.RuleType == Win32LobAppRuleType.requirement);
            Assert.Equal("Applicable", rule.ComparisonValue);
            Assert.Equal(Win32LobAppPowerShellScriptRuleOperationType.@string, rule.OperationType);
            Assert.StartsWith("# Additional Requirements Script", Decode(rule));

            // always_installable removes the requirement rule, and so does an assignment with
            // Intent 0.
            Assert.DoesNotContain(Convert(svm => { svm["assignment_connections"] = required; svm["always_installable"] = true; }).Rules, r => r.RuleType == Win32LobAppRuleType.requirement);
            Assert.DoesNotContain(Convert(svm => svm["assignment_connections"] = new JArray(JObject.FromObject(new { Intent = 0 }))).Rules, r => r.RuleType == Win32LobAppRuleType.requirement);
        }

        [Fact]
        public void SpsPackagesGetRegistryRequirementRulesForBothRegistryViews()
        {
            // Packages without vpm_id get two registry rules, one for each registry view, each
            // needing the key named by PackageGuid under Installed to be absent; the baseline,
            // which has vpm_id, gets none.
            var rules = Convert(svm => svm.Remove("vpm_id")).Rules.OfType<Win32LobAppRegistryRule>().ToList();

            Assert.Equal(new[]
            {
                "HKLM:\\Software\\Galmevik\\Updates\\Installed\\" + PackageGuid,
                "HKLM:\\SOFTWARE\\Wow6432Node\\Galmevik\\Updates\\Installed\\" + PackageGuid
            }, rules.Select(r => r.KeyPath));
            Assert.All(rules, r => Assert.Equal(Win32LobAppRegistryRuleOperationType.doesNotExist, r.OperationType));
            Assert.Empty(Convert().Rules.OfType<Win32LobAppRegistryRule>());
        }

        [Fact]
        public void UninstallIntentWritesTheUninstallDetectionScript()
        {
            // An assignment with Intent 2 switches the detection script to its uninstall form.
            var app = Convert(svm => svm["assignment_connections"] = new JArray(JObject.FromObject(new { Intent = 2 })));

            var script = Decode(app.Rules.Single(r => r.RuleType == Win32LobAppRuleType.detection));
            Assert.Contains("\"Applicable for uninstall\"", script);
            Assert.Contains("Write-Host \"package applicable for uninstall\"", script);

            var redmond = Convert(svm => { Redmond(svm); svm["assignment_connections"] = new JArray(JObject.FromObject(new { Intent = 2 })); });
            // In the uninstall form the registry check uses -le instead of -lt, so a
            // DisplayVersion equal to registry_version also satisfies it.
            Assert.Contains("[version]$_.DisplayVersion -le [version]\"10.0\"", Decode(redmond.Rules.Single()));
        }
    }
}
