/*
 * Turns the extracted package data (SvmData) into the Win32 app definition that gets published,
 * and as part of that writes a PowerShell detection script to disk. GetIntunePublishData is the
 * entry point: it fills the app fields and calls GetRules. GetRules writes the .ps1 file into a
 * folder beside the source, then reads it back base64-encoded as the detection rule. The script is
 * assembled in a fixed order from the many string-building helpers: version variables, the path
 * list, registry and product-code blocks, CSIDL expansion, and finally one detection variant.
 * Assignment intents decide which variant is written, and GetRules also sets
 * svmData.AlwaysInstallable on the input object.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Welrotec.PatchPublisher.Core.Model.Intune;
using Welrotec.PatchPublisher.Logging;
using Welrotec.PatchPublisher.Plugin.Core;
using IntunePlugin.Lob.Win32;
using Microsoft.Graph;
using WindowsArchitecture = Microsoft.Graph.WindowsArchitecture;

namespace IntunePlugin.Converter
{
    /// <summary>
    /// Holds no instance state, so one instance can serve any number of conversions. The only
    /// shared data is the static CSIDL-to-path table, which is never written after it is
    /// initialised.
    /// </summary>
    internal class SvmDataConverter
    {
        /// <summary>
        /// GetRestartValue compares this against the first element of SvmData.DeviceRestart: a
        /// match gives a forced restart, and any other value gives a suppressed one.
        /// </summary>
        internal const int DeviceRestartValue = 3;
        /// <summary>
        /// GetPublisher compares SvmData.GalmevikCustomNaming against this exact string; any other
        /// value, including "01" or " 1", keeps the package's own publisher.
        /// </summary>
        internal const string GalmevikCustomNamingVal = "1";
        /// <summary>
        /// Compared against SvmData.ProductSource with ==, which is ordinal and case-sensitive. It
        /// gates the product-code, registry and regEntry blocks in the generated script.
        /// </summary>
        private const string Redmond = "Redmond";
        /// <summary>
        /// Extension constants used in the file-type checks; most callers compare them ignoring
        /// case, but GetProductCodeCondition uses == against Msi.
        /// </summary>
        private const string Exe = ".exe";
        private const string Msi = ".msi";

        /// <summary>
        /// Mapping csidl to filePath
        /// </summary>
        private static readonly Dictionary<int, string> FilePathDictionary = new Dictionary<int, string>
        {
            { 0x1a, "$env:APPDATA" },
            { 0x1c, "$env:LOCALAPPDATA" },
            { 0x24, "$env:SystemRoot" },
            { 0x26, "$env:ProgramFiles" },
            { 0x28, "$env:USERPROFILE" },
            { 0x2a, "${env:ProgramFiles(x86)}" }
        };

        /// <summary>
        /// Converts the SvmData to IntuneWin32MobileApp class
        /// Containing all the required parameters to create an IntuneWin32MobileApp
        /// </summary>
        /// <param name="svmData">Input SvmData</param>
        /// <param name="sourceFile">Source file path</param>
        /// <param name="extension">Source file extension</param>
        /// <returns></returns>
        internal IntuneWin32MobileApp GetIntunePublishData(SvmData svmData, string sourceFile, string extension)
        {
            // Object initializers run in order, so GetRules runs after the other members are set.
            // That call has side effects: it creates the script folder and file and may set
            // svmData.AlwaysInstallable, and no earlier member reads that flag. SpsApplicationName
            // stays empty for non-SPS packages. For SPS packages it is the application name
            // without its extension, e.g. "sps_tool.zip" gives "sps_tool".
            return new IntuneWin32MobileApp
            {
                SourceFile = sourceFile,
                RootSourceFolder = svmData.RootExtractedFolder,
                ApplicableArchitectures = GetSupportedArchitecture(svmData.Architecture),
                DisplayName = svmData.DisplayName,
                SpsApplicationName = svmData.IsSpsPackage ? Path.GetFileNameWithoutExtension(svmData.ApplicationName) : string.Empty,
                Description = GetPackageDescription(svmData),
                InstallCommandLine = GetInstallCommandLine(svmData, extension),
                UninstallCommandLine = svmData.UninstallCommandLine,
                Publisher = GetPublisher(svmData),
                MinimumSupportedWindowsRelease = "1607",
                Rules = GetRules(svmData, sourceFile, svmData.RootExtractedFolder, extension),
                InstallExperience = new Win32LobAppInstallExperience
                {
                    RunAsAccount = RunAsAccountType.System,
                    DeviceRestartBehavior = GetRestartValue(svmData.DeviceRestart)
                },
                ReturnCodes = GetReturnCodes()
            };
        }

        /// <summary>
        /// Returns the WindowsArchitecture based on
        /// Svm Architecture value
        /// </summary>
        /// <param name="architecture">Architecture</param>
        /// <returns></returns>
        internal WindowsArchitecture GetSupportedArchitecture(string architecture)
        {
            // Maps the SVM architecture text to the Graph enum. Example: "only32" gives X86 and
            // "both32and64" gives None. Any other value, including null (a C# switch on a null
            // string falls to default) and differently cased text such as "Only64", gives X64.
            switch (architecture)
            {
                case "only64": return WindowsArchitecture.X64;
                case "only32": return WindowsArchitecture.X86;
                case "both32and64" : return WindowsArchitecture.None;
                default: return WindowsArchitecture.X64;
            }
        }

        private string GetPackageDescription(SvmData svmData)
        {
            // The first description line is built from the plugin assembly's company and
            // description attributes. If either attribute is missing, the null-conditional yields
            // null and the concatenation inserts empty text instead of throwing.
            var assembly = GetType().Assembly;
            var companyName = assembly.GetCustomAttribute<AssemblyCompanyAttribute>()?.Company;
            var assemblyDescription = assembly.GetCustomAttribute<AssemblyDescriptionAttribute>()?.Description;
            // Lines are added in a fixed order, and optional ones are skipped rather than left
            // blank. For example, a package with a ProductId, no WizardId and only a TaskId yields
            // the maker line, then "csi_product_id:…", then "csi_task_id:…", then the arch, GUID
            // and date lines.
            var descriptionList = new List<string>
            {
                "Made by " + companyName + " " + assemblyDescription,
                svmData.ProductId != null ? "csi_product_id:" + svmData.ProductId : "No product id- Custom Package"
            };
            // WizardId and PatchedVersion are tested only for null, so an empty value still
            // produces "csi_wizard_id:" or "csi_version:" with nothing after it. The later fields
            // are tested with IsNullOrEmpty and are skipped when empty.
            if (svmData.WizardId != null)
            {
                descriptionList.Add("csi_wizard_id:" + svmData.WizardId);
            }
            
            if (svmData.PatchedVersion != null)
            {
                descriptionList.Add("csi_version:" + svmData.PatchedVersion);
            }
            
            if (!string.IsNullOrEmpty(svmData.VpmId))
            {
                descriptionList.Add("csi_vpm_id:" + svmData.VpmId);
            }

            if (!string.IsNullOrEmpty(svmData.TemplateId)) 
            {
                descriptionList.Add("csi_template_id:" + svmData.TemplateId);
            }

            if (!string.IsNullOrEmpty(svmData.PackageSha1Hash))
            {
                descriptionList.Add("csi_package_sha1_hash:" + svmData.PackageSha1Hash);
            }

            if (!string.IsNullOrEmpty(svmData.TaskId))
            {
                descriptionList.Add("csi_task_id:" + svmData.TaskId);
            }

            // These three lines are always present. The GUID uses the "D" format (hyphenated, no
            // braces), the same format Guid.ToString() gives the registry key paths, so the two
            // match.
            descriptionList.Add("csi_arch:" + svmData.Architecture);
            descriptionList.Add("csi_package_guid:" + svmData.PackageGuid.ToString("D"));
            // The creation time is taken in UTC at the moment of conversion, so converting the
            // same package twice yields different descriptions.
            descriptionList.Add("csi_creation_date:" + DateTimeOffset.UtcNow.ToString("yyyy-MM-dd HH:mm:ss"));

            // Joined with CRLF, so the description has one "key:value" entry per line with no
            // trailing line break.
            return string.Join("\r\n", descriptionList);
        }

        private string GetPublisher(SvmData svmData)
        {
            // Uses a fixed publisher name only when the custom-naming flag equals
            // GalmevikCustomNamingVal; otherwise the package's own Publisher passes through
            // unchanged.
            return svmData.GalmevikCustomNaming.Equals(GalmevikCustomNamingVal) ? "Galmevik" : svmData.Publisher;
        }

        /// <summary>
        /// Returns the restart value based on
        /// SVM restart value data
        /// </summary>
        /// <param name="deviceRestart">Restart value</param>
        /// <returns></returns>
        private Win32LobAppRestartBehavior GetRestartValue(long[] deviceRestart)
        {
            // FirstOrDefault on an empty array gives 0, so an empty list means suppress. The int
            // constant converts to long, so the long overload of Equals compares the values: {3,
            // 1} forces a restart, while {1, 3} suppresses it because only the first element is
            // looked at.
            return deviceRestart.FirstOrDefault().Equals(DeviceRestartValue) ? Win32LobAppRestartBehavior.force : Win32LobAppRestartBehavior.suppress;
        }

        internal string GetPathVariable(int pathKey)
        {
            // Turns a CSIDL number into the PowerShell environment expression from
            // FilePathDictionary, e.g. 0x26 gives "$env:ProgramFiles". GetRules puts this prefix
            // directly in front of the package's relative FilePath.
            return FilePathDictionary.GetValueFromKey(pathKey);
        }

        /// <summary>
        /// Get the registry path to check after installation
        /// </summary>
        /// <param name="applicationUniqueId">uniqueId</param>
        /// <returns></returns>
        private string GetResolvedRegistryPath(string applicationUniqueId)
        {
            // Builds the native-view marker key for a package GUID. GetRegistryCondition tests it
            // and AddRegistryRules requires it to be absent.
            return "HKLM:\\Software\\Galmevik\\Updates\\Installed\\" + applicationUniqueId;
        }

        private static string GetResolvedWow64RegistryPath(string applicationUniqueId)
        {
            // The Wow6432Node counterpart of GetResolvedRegistryPath. It is checked alongside the
            // native key so the marker is found whichever registry view it was written under.
            return  "HKLM:\\SOFTWARE\\Wow6432Node\\Galmevik\\Updates\\Installed\\" + applicationUniqueId;
        }

        /// <summary>
        /// Returns the return codes of what is expected based on the
        /// program installation
        /// </summary>
        private IEnumerable<Win32LobAppReturnCode> GetReturnCodes()
        {
            // The list of install exit codes and how each is classified. 0 and 1707 count as
            // success, 3010 as soft reboot, 1641 as hard reboot and 1618 as retry. Codes not in
            // the list are left to the receiving side.
            return new List<Win32LobAppReturnCode>
            {
                new Win32LobAppReturnCode
                {
                    ReturnCode = 0,
                    Type = Win32LobAppReturnCodeType.success
                },

                new Win32LobAppReturnCode
                {
                    ReturnCode = 1707,
                    Type = Win32LobAppReturnCodeType.success
                },
                new Win32LobAppReturnCode
                {
                    ReturnCode = 3010,
                    Type = Win32LobAppReturnCodeType.softReboot
                },
                new Win32LobAppReturnCode
                {
                    ReturnCode = 1641,
                    Type = Win32LobAppReturnCodeType.hardReboot
                },
                new Win32LobAppReturnCode
                {
                    ReturnCode = 1618,
                    Type = Win32LobAppReturnCodeType.retry
                }
            };
        }

        private IEnumerable<Win32LobAppRule> GetRules(SvmData svmData, string sourceFile, string rootSourceFolder, string extension)
        {
            // Filled in from the display name and the assignment intents further down. Together
            // with AlwaysInstallable, these flags decide which detection variant goes into the
            // script and whether a requirement rule is added.
            var isRequiredIntent = false;
            var isUninstallIntent = false;
            var isAvailableIntent = false;

            var rules = new List<Win32LobAppRule>();
            // Both conditions are empty strings when they do not apply (not an MSI, no product
            // code, not SPS). Every writer checks for empty before emitting the matching
            // assignment or if-test.
            var productCondition = GetProductCodeCondition(svmData, extension);
            // For SPS packages, adds two requirement rules to the list before the detection rule,
            // so rule order is registry requirements, then detection, then the optional script
            // requirement.
            AddRegistry(svmData, rules);

            var registryCondition = GetRegistryCondition(svmData);

            var paths = new List<string>();
            // Each package path becomes one entry per CSIDL, or one raw entry when it has none.
            // Example: FilePath "\App\a.exe" with CSIDLs {0x26, 0x2a} yields
            // "$env:ProgramFiles\App\a.exe" and "${env:ProgramFiles(x86)}\App\a.exe". The prefixes
            // stay unexpanded here and are expanded by PowerShell at run time.
            foreach (var path in svmData.PackagePaths)
            {
                if (path.Csidls.Any())
                {
                    foreach (var csidl in path.Csidls)
                    {
                        paths.Add(GetPathVariable(csidl) + path.FilePath);
                    }
                }
                else
                {
                    paths.Add(path.FilePath);
                }
            }

            string intunefolder;

            // The script folder sits next to the extracted root folder (inside its parent) when
            // one exists, and otherwise next to the source file. Path.GetDirectoryName returns the
            // parent, so "D:\pkg\root" gives "D:\pkg\<INTUNEFOLDER>".
            if (rootSourceFolder != null)
            {
                intunefolder = Path.Combine(Path.GetDirectoryName(rootSourceFolder), Constants.INTUNEFOLDER);
            }
            else
            {
                intunefolder = Path.Combine(Path.GetDirectoryName(sourceFile), Constants.INTUNEFOLDER);
            }

            if (!Directory.Exists(intunefolder))
            {
                Directory.CreateDirectory(intunefolder);
            }

            //Name the file name same as msi file name
            var ps1FilePath = Path.Combine(intunefolder, Path.GetFileNameWithoutExtension(sourceFile) + Constants.PS1FILEEXTENSION);

            if(File.Exists(ps1FilePath))
            {
                File.Delete(ps1FilePath);
            }

            // Script sections are written in an order the script depends on. $minimum_version and
            // $maximum_version and $doInstall must exist before any block tests them, and $paths
            // must be built before the CSIDL block extends it and the file checks read it. Every
            // block that exits early comes before the final detection section.
            using (StreamWriter sw = File.CreateText(ps1FilePath))
            {
                // Defines $minimum_version and $maximum_version first, because
                // get-fileVersionExists and the always-install loop compare file versions against
                // them.
                WriteVersionVariables(svmData, sw);
                // $doInstall starts at 1. The product-code and registry blocks set it to 0 when
                // they find the product. The CSIDL block and later registry blocks run only while
                // it is still 1.
                sw.WriteLine("$doInstall = 1" + Environment.NewLine);
                // Only whether this builder is empty is ever used, here and in both detection
                // writers. It is empty exactly when there are no paths, and in that case $paths is
                // never assigned and no file checks are written.
                var pathValues = GetPathValues(paths);

                if (!string.IsNullOrEmpty(pathValues.ToString()))
                {
                    // Paths are split by character range. ASCII paths go into the script as
                    // double-quoted literals, so PowerShell expands their $env: prefixes directly.
                    // Paths with any character above 127 are carried as base64 instead, which
                    // keeps the script text itself pure ASCII.
                    var asciiPaths = paths.Where(p => !HasNonAsciiCharacters(p)).ToList();
                    var utf16Paths = paths.Where(p => HasNonAsciiCharacters(p)).ToList();

                    string pathValuesAscii = string.Join(",", asciiPaths.Select(p => $"\"{p}\""));

                    // When every path is non-ASCII, this still writes an empty $paths array, so
                    // the decode loop below has an array to append to.
                    sw.WriteLine("$paths = @(" + pathValuesAscii + ")" + Environment.NewLine);

                    // Add a separate array for Unicode paths
                    if (utf16Paths.Any())
                    {

                        // Each non-ASCII path is UTF-16LE bytes in base64. The loop written below
                        // decodes with the matching [System.Text.Encoding]::Unicode, then runs
                        // ExpandString so $env: prefixes expand the same way they do in the
                        // literal ASCII entries.
                        var encodedPaths = GetEncodedPaths(utf16Paths);

                        sw.WriteLine(string.Format("$encodedPaths = @({0})", encodedPaths) + Environment.NewLine);

                        sw.Write("foreach ($encodedPath in $encodedPaths) {" + Environment.NewLine);
                        sw.WriteLine("$paths += $ExecutionContext.InvokeCommand.ExpandString([System.Text.Encoding]::Unicode.GetString([System.Convert]::FromBase64String($encodedPath)))" +
                                     Environment.NewLine);
                        sw.WriteLine("}" + Environment.NewLine);
                    }

                }

                // A "(Required)" marker in the display name counts as a required intent even when
                // no assignment says so. The match is case-sensitive.
                if (!string.IsNullOrEmpty(svmData.DisplayName) && svmData.DisplayName.Contains("(Required)"))
                {
                    isRequiredIntent = true;
                }

                // Intent 1 sets required, 0 sets available and 2 sets uninstall; other values are
                // ignored. Several assignments can set several flags, e.g. intents {1, 2} set both
                // required and uninstall.
                if(svmData.AssignmentConnections.Count>0)
                {
                    foreach (IntuneAssignmentsModel intuneAssignmentsModel in svmData.AssignmentConnections)
                    {
                        if (intuneAssignmentsModel.Intent == 1)
                        {
                            isRequiredIntent = true;
                        }
                        else if (intuneAssignmentsModel.Intent == 0)
                        {
                            isAvailableIntent = true;

                        }
                        else if (intuneAssignmentsModel.Intent == 2)
                        {
                            isUninstallIntent = true;
                        }
                    }
                }

                // This writes back to the caller's SvmData: for Redmond-sourced packages, an
                // available assignment turns AlwaysInstallable on. The script branch at the end
                // and the requirement rule after the using block both see the new value.
                if (svmData.ProductSource == Redmond & isAvailableIntent)
                {
                    svmData.AlwaysInstallable = isAvailableIntent;
                }

                // For always-installable Redmond packages that are not being uninstalled, the
                // product-code block and the exact-version registry block go first. Either one
                // exits 0 as soon as the product is found.
                if (svmData.ProductSource == Redmond && svmData.AlwaysInstallable && !isUninstallIntent)
                {
                    if (!string.IsNullOrEmpty(svmData.ProductCode))
                    {
                        sw.WriteLine(GetProductCodeBlock(svmData.ProductCode, isUninstallIntent) + Environment.NewLine);
                    }

                    sw.WriteLine(GetRegistryCodeBlock(svmData.RegistryName, svmData.RegistryVersion, svmData.RegistryPath, isUninstallIntent) + Environment.NewLine);
                }

                if (svmData.ProductSource == Redmond)
                {
                    // The MSI-update path applies only to Redmond packages whose ApplicationName
                    // ends in .msi (any case), that are not always-installable and have no
                    // uninstall intent. A null or extensionless name gives false through the ??
                    // fallback.
                    if ((Path.GetExtension(svmData.ApplicationName)?.Equals(Msi,StringComparison.OrdinalIgnoreCase)??false) && !svmData.AlwaysInstallable && !isUninstallIntent)
                    {
                        if (!string.IsNullOrEmpty(svmData.ProductCode))
                        {
                            sw.WriteLine(GetProductCodeBlock(svmData.ProductCode, isUninstallIntent) + Environment.NewLine);
                        }

                        sw.WriteLine(GetRegistryCodeBlockMsiUpdate(svmData.RegistryName, svmData.RegistryVersion) + Environment.NewLine);
                    }
                }

                // Always written. At run time it only does something when $paths has entries and
                // no earlier block has set $doInstall to 0. It re-roots system-profile paths under
                // every user profile before the file checks below read $paths.
                sw.WriteLine(GetCSIDLBlock() + Environment.NewLine);

                // Exactly one ending is written. Always-installable without uninstall, or
                // available intent when not always-installable, gets the always-install loop.
                // Otherwise an uninstall intent gets the uninstall detection and anything else the
                // standard one. Example: a non-Redmond package with intents {0, 2} stays not
                // always-installable, so the second branch wins over uninstall.
                if (svmData.AlwaysInstallable && !isUninstallIntent)
                {
                    sw.WriteLine(Environment.NewLine + GetFileVersion() + Environment.NewLine);
                    sw.WriteLine(GetAlwaysInstallScript() + Environment.NewLine);
                }
                else if (!svmData.AlwaysInstallable & isAvailableIntent)
                {
                    sw.WriteLine(Environment.NewLine + GetFileVersion() + Environment.NewLine);
                    sw.WriteLine(GetAlwaysInstallScript() + Environment.NewLine);
                }
                else if (isUninstallIntent)
                {
                    // In the uninstall variant, finding the files means the package is still
                    // present, so its exit codes are inverted relative to WriteDetectionScript.
                    WriteDetectionUninstallScript(sw, productCondition, registryCondition, pathValues, svmData);
                }
                else
                {
                    WriteDetectionScript(sw, productCondition, registryCondition, pathValues, svmData);
                }
            }
            
            // Must come after the using block, since Base64Encode reads back the file that the
            // writer has just flushed and closed. Operation and operator are notConfigured, so
            // only the script's own outcome is evaluated.
            rules.Add(new Win32LobAppPowerShellScriptRule
            {
                ScriptContent = Base64Encode(ps1FilePath),
                RuleType = Win32LobAppRuleType.detection,
                OperationType = Win32LobAppPowerShellScriptRuleOperationType.notConfigured,
                Operator = Win32LobAppRuleOperator.notConfigured,
                EnforceSignatureCheck = false,
                RunAs32Bit = false
            });

            if (!svmData.AlwaysInstallable & isRequiredIntent)
            {
                // The requirement rule is added only for required, not-always-installable
                // packages. Base64Encode treats Generate's return value as a file path and reads
                // it, so that value must name an existing script file.
                string requirementScript = RequirementScriptGenerator.Generate(svmData, paths, intunefolder);

                rules.Add(new Win32LobAppPowerShellScriptRule
                {
                    ScriptContent = Base64Encode(requirementScript),
                    RuleType = Win32LobAppRuleType.requirement,
                    DisplayName = "Base application requirement check",
                    RunAsAccount = RunAsAccountType.System,
                    OperationType = Win32LobAppPowerShellScriptRuleOperationType.@string,
                    Operator = Win32LobAppRuleOperator.equal,
                    ComparisonValue = "Applicable",
                    EnforceSignatureCheck = false,
                    RunAs32Bit = false
                });
            }

            return rules;
        }

        private StringBuilder GetEncodedPaths(List<string> paths)
        {
            // Produces the inner text of a PowerShell array, e.g. two paths give
            // "\"b64a\",\"b64b\"". An empty list returns an empty builder.
            var sb = new StringBuilder();

            foreach (var path in paths)
            {
                byte[] bytes = Encoding.Unicode.GetBytes(path);
                string encodedPath = Convert.ToBase64String(bytes);
                // Every entry gets a trailing comma. The return statement trims commas from the
                // end, leaving one separator between entries and none after the last.
                sb.Append("\"" + encodedPath + "\",");
            }

            //Convert StringBuilder to string and remove the last comma
            return new StringBuilder(sb.ToString().TrimEnd(','));
        }

        static bool HasNonAsciiCharacters(string text)
        {
            // Tests UTF-16 code units, so a character outside the BMP counts through its surrogate
            // pair. Any accented letter, e.g. "é", makes the path non-ASCII.
            return text.Any(c => c > 127);
        }


        private void WriteDetectionScript(StreamWriter sw, string productCondition, string registryCondition, StringBuilder pathValues, SvmData svmData)
        {
            // Emits the condition assignments first, so $RegistryCondition and
            // $ProductCodeCondition hold values before the if-tests near the end use them.
            if (!string.IsNullOrEmpty(productCondition))
            {
                sw.WriteLine(productCondition);
            }
            if (!string.IsNullOrEmpty(registryCondition))
            {
                sw.WriteLine(registryCondition);
            }
            // Function definitions come next. PowerShell needs a function defined before a script
            // line calls it, and get-fileVersionExists calls get-fileversion.
            sw.WriteLine(GetFileVersion() + Environment.NewLine);
            sw.WriteLine(GetApplicationPath() + Environment.NewLine);

            if (svmData.ProductSource == Redmond)
            {
                if (Path.GetExtension(svmData.ApplicationName)?.Equals(Exe, StringComparison.OrdinalIgnoreCase)??false)
                {
                    // Only Redmond .exe packages get the regEntry function. The same test further
                    // down writes the call to it, so both must agree or the script would call an
                    // undefined function.
                    sw.WriteLine(GetRegEntry(svmData.RegistryName, svmData.RegistryVersion, svmData.RegistryPath) + Environment.NewLine);
                }
            }

            // $fileExists is computed before any exit checks. The result follows
            // get-fileVersionExists: the first existing path decides, and missing paths leave it
            // true.
            if (!string.IsNullOrEmpty(pathValues.ToString()))
            {
                sw.WriteLine("$fileExists = get-fileVersionExists $paths");
            }

            // Write detection script to check Product version
            if (svmData.ProductSource == Redmond)
            {
                if (Path.GetExtension(svmData.ApplicationName)?.Equals(Exe, StringComparison.OrdinalIgnoreCase)??false)
                {
                    sw.WriteLine("$regdisplayname = \"" + svmData.RegistryName + "\"");
                    sw.WriteLine("$regVersion = \"" + svmData.RegistryVersion + "\"");
                    sw.WriteLine("$regEntryExists = regEntry $regdisplayname $regVersion");
                    // regEntry returns 1 (exact version found), 2 (older version found) or 0
                    // (neither). 1 and 0 fall through to the later checks, and only 2 exits 1
                    // straight away. Example: registryVersion "5.2" with 5.1 installed gives 2.
                    sw.WriteLine("if($regEntryExists -eq 1 -or ($regEntryExists -eq 0)){");
                    sw.WriteLine("}");
                    sw.WriteLine("elseif ($regEntryExists -eq 2)");
                    sw.WriteLine("{");
                    sw.WriteLine("exit 1");
                    sw.WriteLine("}");
                }
            }

            // Checks run in the order registry marker, product code, then files, and the first one
            // satisfied exits 0. When there are no paths and neither condition holds, the script
            // ends without an explicit exit.
            if (!string.IsNullOrEmpty(registryCondition))
            {
                sw.WriteLine("if($RegistryCondition)");
                sw.WriteLine("{");
                sw.WriteLine("exit 0");
                sw.WriteLine("}");
            }

            if (!string.IsNullOrEmpty(productCondition))
            {
                sw.Write("if($ProductCodeCondition)");
                sw.WriteLine("{");
                sw.WriteLine("exit 0");
                sw.WriteLine("}");
            }

            // With paths present this is the final decision: exit 0 when $fileExists is true, exit
            // 1 otherwise. Example: min 1.0, max 2.0 and the first existing file at 1.5 give
            // false, so exit 1. A file at 2.0 gives true, so exit 0.
            if (!string.IsNullOrEmpty(pathValues.ToString()))
            {
                sw.Write("if($fileExists)");
                sw.WriteLine("{");
                sw.WriteLine("exit 0");
                sw.WriteLine("}");
                sw.Write("else");
                sw.WriteLine("{");
                sw.WriteLine("exit 1");
                sw.WriteLine("}");
            }
        }

        private void WriteDetectionUninstallScript(StreamWriter sw, string productCondition, string registryCondition, StringBuilder pathValues, SvmData svmData)
        {
            // The flag selects the uninstall wording and the -le version match in the blocks built
            // below.
            bool isUninstall = true;
            if (!string.IsNullOrEmpty(productCondition))
            {
                sw.WriteLine(productCondition);
            }
            if (!string.IsNullOrEmpty(registryCondition))
            {
                sw.WriteLine(registryCondition);
            }
            sw.WriteLine(GetFileVersion() + Environment.NewLine);
            // Swaps in the uninstall form of get-fileVersionExists. It returns false once any
            // listed file exists, true when listed files are missing, and false for an empty list.
            sw.WriteLine(GetUninstallApplicationPath() + Environment.NewLine);

            if (!string.IsNullOrEmpty(pathValues.ToString()))
            {
                sw.WriteLine("$fileExists = get-fileVersionExists $paths");
            }

            // Write detection script to check Product version
            if (svmData.ProductSource == Redmond)
            {
                // For Redmond packages, an .msi with a product code is checked through the
                // product-code block, and anything else through the registry block with its
                // "version at or below" match. Both exit 0 when they find the product.
                if (!string.IsNullOrEmpty(svmData.ProductCode) && (Path.GetExtension(svmData.ApplicationName)?.Equals(Msi,StringComparison.OrdinalIgnoreCase)??false))
                {
                    sw.WriteLine(GetProductCodeBlock(svmData.ProductCode, isUninstall) + Environment.NewLine);
                }
                else
                {
                    // GetRegistryCodeBlock wraps its check in if($doinstall -eq 1). PowerShell
                    // variable names are case-insensitive, so this is the same variable as
                    // $doInstall.
                    sw.WriteLine(GetRegistryCodeBlock(svmData.RegistryName, svmData.RegistryVersion, svmData.RegistryPath, isUninstall) + Environment.NewLine);
                }
            }

            if (!string.IsNullOrEmpty(registryCondition))
            {
                sw.WriteLine("if($RegistryCondition)");
                sw.WriteLine("{");
                sw.WriteLine("exit 0");
                sw.WriteLine("}");
            }

            if (!string.IsNullOrEmpty(productCondition))
            {
                sw.Write("if($ProductCodeCondition)");
                sw.WriteLine("{");
                sw.WriteLine("Write-Host \"Passed ProductCodeCondition and Applicable for uninstall\"");
                sw.WriteLine("exit 0");
                sw.WriteLine("}");
            }

            // Inverted relative to WriteDetectionScript: a true $fileExists, meaning no listed
            // file was found, exits 1. Otherwise a file is present and the script reports it is
            // applicable for uninstall and exits 0.
            if (!string.IsNullOrEmpty(pathValues.ToString()))
            {
                sw.Write("if($fileExists)");
                sw.WriteLine("{");
                sw.WriteLine("exit 1");
                sw.WriteLine("}");
                sw.Write("else");
                sw.WriteLine("{");
                sw.WriteLine("Write-Host \"package applicable for uninstall\"");
                sw.WriteLine("exit 0");
                sw.WriteLine("}");
            }
            // Redmond packages end with a catch-all: if nothing above exited and $doInstall is
            // still 1, the script exits 1. Other sources can run off the end without an explicit
            // exit.
            if (svmData.ProductSource == Redmond)
            {
                sw.WriteLine("if($doInstall -eq 1)");
                sw.WriteLine("{");
                sw.WriteLine("write-host \"Not applicable for uninstall\"");
                sw.WriteLine("exit 1");
                sw.WriteLine("}");
            }

        }

        private static StringBuilder GetPathValues(List<string> paths)
        {
            // Every entry gets a trailing comma, e.g. two paths give "\"a\",\"b\",". Callers use
            // only whether the result is empty, never the text itself.
            var sb = new StringBuilder();
            foreach (var path in paths)
            {
                sb.Append("\"" + path + "\",");
            }
            return sb;
        }

        private static void WriteVersionVariables(SvmData svmData, StreamWriter sw)
        {
            // The lower bound prefers MinInstalledVersion over MinimumVersion. The upper bound
            // prefers ApplicationVersion over PatchedVersion. An empty string counts as absent, so
            // the fallback value is used instead.
            var minVersion = string.IsNullOrEmpty(svmData.MinInstalledVersion) ? svmData.MinimumVersion : svmData.MinInstalledVersion;
            var maxVersion = string.IsNullOrEmpty(svmData.ApplicationVersion) ? svmData.PatchedVersion : svmData.ApplicationVersion;
            sw.WriteLine("$minimum_version =  \"" + minVersion + "\"");
            sw.WriteLine("$maximum_version = \"" + maxVersion + "\"");
        }

        private void AddRegistryRules(List<Win32LobAppRule> rules, SvmData svmdata)
        {
            // Two requirement rules, one per registry view, each requiring the package GUID key to
            // be absent.
            rules.Add(new Win32LobAppRegistryRule()
            {
                RuleType = Win32LobAppRuleType.requirement,
                KeyPath = GetResolvedRegistryPath(svmdata.PackageGuid.ToString()),
                OperationType = Win32LobAppRegistryRuleOperationType.doesNotExist
            });

            rules.Add(new Win32LobAppRegistryRule()
            {
                RuleType = Win32LobAppRuleType.requirement,
                KeyPath = GetResolvedWow64RegistryPath(svmdata.PackageGuid.ToString()),
                OperationType = Win32LobAppRegistryRuleOperationType.doesNotExist
            });

        }

        public static string Base64Encode(string filePath)
        {
            // ReadAllText decodes the file (detecting a BOM if present, otherwise UTF-8), and the
            // text is re-encoded as UTF-8 before base64. Because the written script is pure ASCII,
            // the encoded bytes are identical to the file's.
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(File.ReadAllText(filePath)));
        }

        private static string GetRegEntry(string registryName, string registryVersion, string registryPath)
        {
            var sb = new StringBuilder();
            // Emits a PowerShell function that returns 1 when an entry whose DisplayName contains
            // registryName has exactly registryVersion, 2 when a matching entry has a lower
            // [version], and 0 otherwise. The exact-match test runs first, so 1 wins when both
            // kinds of entry exist.
            sb.Append("function regEntry($displayName,$Version)" + Environment.NewLine);
            sb.Append("{" + Environment.NewLine);
            sb.Append("$reg_path = \"" + registryPath + "\"" + Environment.NewLine);
            sb.Append(Environment.NewLine);
            sb.Append("$regEntryExists=0" + Environment.NewLine);
            sb.Append("$apps = Get-ItemProperty $reg_path -ErrorAction SilentlyContinue | Where-Object {" + Environment.NewLine);
            // The name is wrapped in wildcards for -like, so "Tool" also matches "Tool Pro". The
            // version test here is a plain string equality, unlike the [version] comparison in the
            // second query.
            sb.Append("$_.DisplayName -like \"*" + registryName + "*\" -and $_.DisplayVersion -eq \"" + registryVersion + "\"" + Environment.NewLine);
            sb.Append("}" + Environment.NewLine);
            sb.Append("if ($apps) {" + Environment.NewLine);
            sb.Append("write-host \"I m inside apps $($apps.DisplayName)\"" + Environment.NewLine);
            sb.Append("Write-Host \"reg: Package '" + registryName + "' version '" + registryVersion + "' is installed.\"" + Environment.NewLine);
            sb.Append("$regEntryExists = 1" + Environment.NewLine);
            sb.Append("return $regEntryExists" + Environment.NewLine);
            sb.Append("}" + Environment.NewLine);
            sb.Append("$apps = Get-ItemProperty $reg_path -ErrorAction SilentlyContinue | Where-Object {" + Environment.NewLine);
            sb.Append("$_.DisplayName -like \"*" + registryName + "*\" -and [version]$_.DisplayVersion -lt [version]\"" + registryVersion + "\"" + Environment.NewLine);
            sb.Append("}" + Environment.NewLine);
            sb.Append("if ($apps) {" + Environment.NewLine);
            sb.Append("$regEntryExists = 2" + Environment.NewLine);
            sb.Append("return $regEntryExists" + Environment.NewLine);
            sb.Append("}" + Environment.NewLine);
            sb.Append("return $regEntryExists" + Environment.NewLine);
            sb.Append("}" + Environment.NewLine);

            return sb.ToString();
        }

        private static string GetFileVersion()
        {
            var sb = new StringBuilder();
            // Emits get-fileversion, which formats a file's four version parts as "a.b.c.d", e.g.
            // "10.0.19041.1". The result can therefore be cast to [version] and compared with the
            // bounds.
            sb.Append("function get-fileversion{" + Environment.NewLine);
            sb.Append("param([System.IO.FileInfo] $fileItem)" + Environment.NewLine);
            sb.Append("$verInfo = $fileItem.VersionInfo" + Environment.NewLine);
            sb.Append("\"{0}.{1}.{2}.{3}\"");
            sb.Append(" -f" + Environment.NewLine);
            sb.Append("$verInfo.FileMajorPart," + Environment.NewLine);
            sb.Append("$verInfo.FileMinorPart," + Environment.NewLine);
            sb.Append("$verInfo.FileBuildPart," + Environment.NewLine);
            sb.Append("$verInfo.FilePrivatePart" + Environment.NewLine);
            sb.Append("}");
            return sb.ToString();
        }

        private static string GetApplicationPath()
        {
            var sb = new StringBuilder();
            // Emits get-fileVersionExists. Only the first existing path is judged: a version in
            // [minimum, maximum) returns false and any other version returns true. Paths that do
            // not exist set true and the loop moves on. If no listed file exists, the result is
            // true; an empty list gives false.
            sb.Append("function get-fileVersionExists($paths)" + Environment.NewLine + "{" + Environment.NewLine + "$appExists=$false" + Environment.NewLine + Environment.NewLine + "foreach($path in $paths)" + Environment.NewLine +
                      "{" + Environment.NewLine + "$fileVersion= get-fileversion $path" + Environment.NewLine + "if(Test-Path $path)" + Environment.NewLine + "{" + Environment.NewLine
                      + "if(([version]$fileVersion -ge [version]$minimum_version) -and ([version]$fileVersion -lt [version]$maximum_version))" + Environment.NewLine + "{" + Environment.NewLine +
                      "$appExists=$false" + Environment.NewLine + "break;" + Environment.NewLine + "}" + Environment.NewLine + "else" + Environment.NewLine + "{" + Environment.NewLine +
                      "Write-Host \"Found\" $path \"with version\" $fileVersion" + Environment.NewLine + "$appExists=$true" + Environment.NewLine + "break;" + Environment.NewLine + "}" + Environment.NewLine
                      + "}" + Environment.NewLine + "else" + Environment.NewLine + "{" + Environment.NewLine + "$appExists=$true" + Environment.NewLine + "}" + Environment.NewLine + "}" + Environment.NewLine +
                      "return $appExists" + Environment.NewLine + "}" + Environment.NewLine);
            return sb.ToString();
        }

        private static string GetUninstallApplicationPath()
        {
            var sb = new StringBuilder();
            // The uninstall form: the first existing path stops the loop with false, and each
            // missing path sets true. Example: paths {missing, present} give false, and {missing,
            // missing} give true.
            sb.Append("function get-fileVersionExists($paths)" + Environment.NewLine + "{" + Environment.NewLine + "$appExists=$false" + Environment.NewLine + Environment.NewLine + "foreach($path in $paths)" + Environment.NewLine +
                      "{" + Environment.NewLine + "$fileVersion= get-fileversion $path" + Environment.NewLine + "if(Test-Path $path)" + Environment.NewLine + "{" + Environment.NewLine +
                      "Write-Host \"Found\" $path \"with version\" $fileVersion \"Applicable for uninstall\"" + Environment.NewLine + "$appExists=$false" + Environment.NewLine + "break;" + Environment.NewLine + "}"
                      + Environment.NewLine + "else" + Environment.NewLine + "{" + Environment.NewLine + "Write-Host $path \"not found\"" + Environment.NewLine + "$appExists=$true" + Environment.NewLine + "}" + Environment.NewLine + "}" + Environment.NewLine +
                      "return $appExists" + Environment.NewLine + "}" + Environment.NewLine);
            return sb.ToString();
        }

        private string GetAlwaysInstallScript()
        {
            var sb = new StringBuilder();
            sb.Append("foreach($path in $paths)" + Environment.NewLine + "{" + Environment.NewLine + "$fileVersion= get-fileversion $path" + Environment.NewLine + "if(Test-Path $path)" + Environment.NewLine + "{" + Environment.NewLine + "if(([version]$fileVersion -ge [version]$maximum_version))" +
                      Environment.NewLine + "{" + Environment.NewLine + "Write-host \"found\" $path \"with version\" $fileVersion" + Environment.NewLine + "$doInstall = 0" + Environment.NewLine + "break;" + Environment.NewLine + "}" + Environment.NewLine + "else" + Environment.NewLine + "{"
                      + Environment.NewLine + "$doInstall = 1" + Environment.NewLine + "break;" + Environment.NewLine + "}" + Environment.NewLine + "}" + Environment.NewLine + "else" + Environment.NewLine + "{" + Environment.NewLine + "$doInstall = 1" + Environment.NewLine + "}" + Environment.NewLine +
                      "}" + Environment.NewLine + "if ($doInstall -eq 1)" + Environment.NewLine + "{" + Environment.NewLine + "Write-host \"Always - Install\"" + Environment.NewLine + "exit 1" + Environment.NewLine + "}" + Environment.NewLine + "else" + Environment.NewLine + "{" + Environment.NewLine +
                      "exit 0" + Environment.NewLine + "}" + Environment.NewLine);
            return sb.ToString();
        }

        private void AddRegistry(SvmData svmData, List<Win32LobAppRule> rules)
        {
            // Registry requirement rules apply only to SPS packages; other packages add nothing
            // here.
            if (svmData.IsSpsPackage)
            {
                AddRegistryRules(rules, svmData);
            }
        }

        private string GetRegistryCondition(SvmData svmData)
        {
            if (!svmData.IsSpsPackage)
            {
                return string.Empty;
            }

            // Non-SPS packages return empty above, so no $RegistryCondition appears in their
            // script. For SPS packages it is true when either the native or the Wow6432Node marker
            // key exists.
            return "$RegistryCondition = [bool](Test-Path '" + GetResolvedRegistryPath(svmData.PackageGuid.ToString()) + "') -or (Test-Path '" +
                   GetResolvedWow64RegistryPath(svmData.PackageGuid.ToString()) + "')";
        }

        private static string GetProductCodeCondition(SvmData svmData, string extension)
        {
            // The extension is compared case-sensitively here, so ".MSI" yields no condition. The
            // generated check searches the Win32_Product WMI class and matches IdentifyingNumber
            // against the product code with -match.
            if ((extension == Msi) && !string.IsNullOrEmpty(svmData.ProductCode))
            {
                return "$ProductCodeCondition = [bool](Get-WmiObject -Class win32_product | Where-Object -FilterScript {$_.IdentifyingNumber -match \"" + svmData.ProductCode + "\"})";
            }

            return string.Empty;
        }

        private static string GetInstallCommandLine(SvmData svmData, string extension)
        {
            // SPS packages always launch through sps.exe with the package arguments appended, and
            // no extension check applies.
            if (svmData.IsSpsPackage)
            {
                return "sps.exe " + svmData.InstallCommandLine;
            }

            // A plain .exe with no additional packages that is not a self-extractor runs by its
            // quoted application name. An .exe that has additional packages falls through to the
            // final return.
            if (extension.Equals(Exe, StringComparison.OrdinalIgnoreCase) && !svmData.AdditionalPackages.Any() && !svmData.ApplicationName.EndsWith(Constants.SFXEXEFILEEXTENSION, StringComparison.OrdinalIgnoreCase))
            {
                return "\"" + svmData.ApplicationName + "\" " + svmData.InstallCommandLine;
            }

            if (extension.Equals(Exe, StringComparison.OrdinalIgnoreCase) && !string.IsNullOrEmpty(svmData.ExtractedFilepath)
                && svmData.ApplicationName.EndsWith(Constants.SFXEXEFILEEXTENSION, StringComparison.OrdinalIgnoreCase))
            {
                // A self-extractor .exe runs its extracted file instead. Example:
                // ExtractedFilepath "\extracted\sub\\app.exe" loses the leading backslash, then
                // "extracted\", then has the double backslash collapsed, giving "sub\app.exe".
                // Replace removes "extracted\" wherever it occurs in the path.
                var layoutFilename = svmData.ExtractedFilepath.TrimStart('\\').Replace("extracted\\", "").Replace("\\\\", @"\");
                return "\"" + layoutFilename + "\" " + svmData.InstallCommandLine;
            }

            // Everything else, including self-extractors without an ExtractedFilepath and non-.exe
            // packages, uses the command line unchanged.
            return svmData.InstallCommandLine;
        }

        private static string GetProductCodeBlock(string productCode, bool isUninstall)
        {
            var sb = new StringBuilder();
            // Emits a block that probes four Uninstall keys named by the product code, in both
            // hives and both registry views. The first key that exists and has a DisplayVersion
            // sets $doInstall to 0 and exits 0.
            sb.Append("############################# CHECK USING PRODUCT CODE BLOCK ########################" + Environment.NewLine);
            sb.Append("$ProductCode=\"" + productCode + "\"" + Environment.NewLine);
            sb.Append("$P_paths = @(" + Environment.NewLine);
            sb.Append("\"HKLM:\\Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\$ProductCode\"," + Environment.NewLine);
            sb.Append("\"HKLM:\\Software\\Wow6432Node\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\$ProductCode\"," + Environment.NewLine);
            sb.Append("\"HKCU:\\Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\$ProductCode\"," + Environment.NewLine);
            sb.Append("\"HKCU:\\Software\\Wow6432Node\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\$ProductCode\"" + Environment.NewLine);
            sb.Append(")" + Environment.NewLine);
            sb.Append("foreach ($ppath in $P_paths) {" + Environment.NewLine);
            // The found message is printed for every key that exists, even if that key then has no
            // DisplayVersion and the loop continues. With isUninstall an extra line is printed;
            // otherwise the block is the same.
            sb.Append("if (Test-Path $ppath) {" + Environment.NewLine);
            sb.Append("$app = Get-ItemProperty $ppath -ErrorAction SilentlyContinue" + Environment.NewLine);

            sb.Append("Write-Host \"PRODUCT CODE:Package with Product Code '$ProductCode' is installed. $ppath\"" + Environment.NewLine);
            if (isUninstall)
            {
                sb.Append("Write-Host \"Eligible for uninstall\"" + Environment.NewLine);
            }

            sb.Append("if ($app.DisplayName) {" + Environment.NewLine);
            sb.Append("}" + Environment.NewLine);

            // Only DisplayVersion decides detection here; the DisplayName test just above has an
            // empty body.
            sb.Append("if ($app.DisplayVersion) {" + Environment.NewLine);

            sb.Append("$doInstall=0" + Environment.NewLine);
            sb.Append("exit 0" + Environment.NewLine);
            sb.Append("}" + Environment.NewLine);
            sb.Append("}" + Environment.NewLine);
            sb.Append("}" + Environment.NewLine);
            sb.Append("######################################### PRODUCT CODE BLOCK END#######################################################" + Environment.NewLine);
            return sb.ToString();
        }



        private static string GetRegistryCodeBlock(string registryName, string registryVersion, string registryPath, bool isUninstall)
        {
            var sb = new StringBuilder();
            sb.Append("################################################# REGISTRY BLOCK######################################################" + Environment.NewLine);
            // The whole block runs only while $doInstall is 1, so a product already found by an
            // earlier block skips it.
            sb.Append("if($doinstall -eq 1)" + Environment.NewLine);
            sb.Append("{" + Environment.NewLine);
            sb.Append("$reg_path = \"" + registryPath + "\"" + Environment.NewLine);
            sb.Append("$apps = Get-ItemProperty $reg_path -ErrorAction SilentlyContinue | Where-Object {" + Environment.NewLine);
            if (!isUninstall)
            {
                // The install form requires an exact DisplayVersion string match. The uninstall
                // form casts both sides to [version] and accepts any installed version at or below
                // registryVersion. Example: 4.9 matches the uninstall form for "5.0" but not the
                // install form.
                sb.Append("$_.DisplayName -like \"*" + registryName + "*\" -and $_.DisplayVersion -eq \"" + registryVersion + "\"" + Environment.NewLine);
            }
            else
            {
                sb.Append("$_.DisplayName -like \"*" + registryName + "*\" -and [version]$_.DisplayVersion -le [version]\"" + registryVersion + "\"" + Environment.NewLine);
            }

            sb.Append("}" + Environment.NewLine);
            sb.Append("if ($apps) {" + Environment.NewLine);
            sb.Append("$DoInstall = 0" + Environment.NewLine);

            if (isUninstall)
            {
                sb.Append("Write-Host \"Eligible for uninstall\"" + Environment.NewLine);
            }

            sb.Append("exit 0" + Environment.NewLine);
            sb.Append("}" + Environment.NewLine);
            sb.Append(Environment.NewLine);
            sb.Append("}" + Environment.NewLine);
            sb.Append("######################################## REGISTRY BLOCK END##################################################################" + Environment.NewLine);
            return sb.ToString();
        }

        private static string GetRegistryCodeBlockMsiUpdate(string registryName, string registryVersion)
        {
            var sb = new StringBuilder();
            sb.Append("################################################# REGISTRY MSI UPDATE BLOCK######################################################" + Environment.NewLine);
            // Searches every entry under the Uninstall keys. An entry whose name starts with
            // registryName and whose version equals registryVersion exits 0. An entry containing
            // the name with a lower version exits 1. Each registry path is checked in turn, and
            // whichever test matches first in the loop ends the script.
            sb.Append("if($doinstall -eq 1)" + Environment.NewLine);
            sb.Append("{" + Environment.NewLine);
            sb.Append("$reg_paths = @(" + Environment.NewLine);
            sb.Append("\"HKLM:\\Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\*\"," + Environment.NewLine);
            sb.Append("\"HKLM:\\Software\\Wow6432Node\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\*\"" + Environment.NewLine);
            sb.Append("\"HKCU:\\Software\\Wow6432Node\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\*\"" + Environment.NewLine);
            sb.Append("\"HKCU:\\Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\*\"" + Environment.NewLine);
            sb.Append(")" + Environment.NewLine);
            sb.Append("foreach ($rpath in $reg_paths) {" + Environment.NewLine);
            sb.Append("$apps = Get-ItemProperty $rpath -ErrorAction SilentlyContinue | Where-Object {" + Environment.NewLine);
            // This first test anchors the name at the start ("name*"), while the lower-version
            // test below uses "*name*", so the two searches can match different entries.
            sb.Append("$_.DisplayName -like \"" + registryName + "*\" -and $_.DisplayVersion -eq [version]\"" + registryVersion + "\"" + Environment.NewLine);
            sb.Append("}" + Environment.NewLine);
            sb.Append("if ($apps) {" + Environment.NewLine);
            sb.Append("$DoInstall = 0" + Environment.NewLine);
            sb.Append("Write-Host \"REG: Package '" + registryName + "' version '" + registryVersion + "' is installed. $rpath Product already exist\"" + Environment.NewLine);
            sb.Append("$appExists=$true" + Environment.NewLine);
            sb.Append("#return $appExists" + Environment.NewLine);
            sb.Append("exit 0" + Environment.NewLine);
            sb.Append("}" + Environment.NewLine);
            sb.Append(Environment.NewLine);

            sb.Append("$apps = Get-ItemProperty $rpath -ErrorAction SilentlyContinue | Where-Object {" + Environment.NewLine);
            sb.Append("$_.DisplayName -like \"*" + registryName + "*\" -and [version]$_.DisplayVersion -lt [version]\"" + registryVersion + "\"" + Environment.NewLine);
            sb.Append("}" + Environment.NewLine);
            sb.Append("if ($apps) {" + Environment.NewLine);
            sb.Append(Environment.NewLine);
            sb.Append("$appExists=$false" + Environment.NewLine);
            sb.Append("exit 1" + Environment.NewLine);
            sb.Append("}" + Environment.NewLine);
            sb.Append(Environment.NewLine);

            sb.Append("}" + Environment.NewLine);
            sb.Append(Environment.NewLine);

            sb.Append("}" + Environment.NewLine);
            sb.Append("######################################## REGISTRY MSI UPDATE BLOCK END##################################################################" + Environment.NewLine);
            return sb.ToString();
        }

        private static string GetCSIDLBlock()
        {
            var sb = new StringBuilder();
            // Runs only when there are paths and nothing above has found the product. The
            // ArrayLists gather relative parts per folder type before they are multiplied across
            // profiles.
            sb.Append("if ($paths.count -gt 0 -and $doInstall -eq 1)" + Environment.NewLine);
            sb.Append("{" + Environment.NewLine);
            sb.Append("#################################### START ADD BLOCK-CSIDL###########################" + Environment.NewLine);
            sb.Append("[System.Collections.ArrayList]$appdata_list=@()" + Environment.NewLine);
            sb.Append("[System.Collections.ArrayList]$Localappdata_list=@()" + Environment.NewLine);
            sb.Append("[System.Collections.ArrayList]$userprofile_list=@()" + Environment.NewLine);
            sb.Append("[System.Collections.ArrayList]$modifiedPaths = @()" + Environment.NewLine);
            sb.Append("#Getting the drive of the device." + Environment.NewLine);
            // Takes the drive letter from USERPROFILE and builds regex patterns for the system
            // profile's Roaming, Local and root folders. The escaped colon and doubled backslashes
            // let -ireplace strip that prefix from an expanded path.
            sb.Append("$SearchDrive=$env:USERPROFILE -split \"\\:\"" + Environment.NewLine);
            sb.Append("$localappdata_path=Join-Path -Path $SearchDrive[0] -ChildPath \"\\:\\\\Windows\\\\System32\\\\config\\\\systemprofile\\\\Appdata\\\\Local\"" + Environment.NewLine);
            sb.Append("$appdata_path=Join-Path -Path $SearchDrive[0] -ChildPath \"\\:\\\\Windows\\\\System32\\\\config\\\\systemprofile\\\\Appdata\\\\Roaming\"" + Environment.NewLine);
            sb.Append("$userprofile_path=Join-Path -Path $SearchDrive[0] -ChildPath \"\\:\\\\Windows\\\\System32\\\\config\\\\systemprofile\"" + Environment.NewLine);

            sb.Append("#Traverse path one by one, stripping environemnt path and get relative path. Add the relative path to the respective array" + Environment.NewLine);
            sb.Append("foreach($path in $paths)" + Environment.NewLine);
            sb.Append("{" + Environment.NewLine);
            // Roaming and Local are tested before the bare systemprofile pattern, because that
            // pattern also matches both of them. Reversing the order would file every AppData path
            // under the profile root.
            sb.Append("if($path -match \"Windows\\\\System32\\\\config\\\\systemprofile\\\\Appdata\\\\Roaming\")" + Environment.NewLine);
            sb.Append("{" + Environment.NewLine);
            sb.Append("$temp=$path -ireplace $appdata_path, \"\" " + Environment.NewLine);
            sb.Append("$appdata_list.add($temp) | Out-Null" + Environment.NewLine);
            sb.Append("}" + Environment.NewLine);
            sb.Append("elseif($path -match 'Windows\\\\System32\\\\config\\\\systemprofile\\\\Appdata\\\\Local')" + Environment.NewLine);
            sb.Append("{" + Environment.NewLine);
            sb.Append("$temp=$path -ireplace $localappdata_path,\"\"" + Environment.NewLine);
            sb.Append("$Localappdata_list.add($temp) | Out-Null" + Environment.NewLine);
            sb.Append("}" + Environment.NewLine);
            sb.Append("elseif($path -match 'Windows\\\\System32\\\\config\\\\systemprofile')" + Environment.NewLine);
            sb.Append("{" + Environment.NewLine);
            sb.Append("$temp=$path -ireplace $userprofile_path,\"\"" + Environment.NewLine);
            sb.Append("$userprofile_list.add($temp) | Out-Null" + Environment.NewLine);
            sb.Append("}" + Environment.NewLine);
            sb.Append("}" + Environment.NewLine);
            
            sb.Append("#Get allthe profiles." + Environment.NewLine);
            sb.Append("$Drive=$env:USERPROFILE -split \"\\\\\"" + Environment.NewLine);
            sb.Append("$users=Join-Path -Path $Drive[0] -ChildPath \"\\users\"" + Environment.NewLine);
            sb.Append("$userProfiles = Get-ChildItem -Path $users -Directory" + Environment.NewLine);

            sb.Append("#fetch the paths which are in the appdata_list and join with the APPDATA of the device.If device contains 5 userprofile then it forms 5 different appdata paths for single item in appdata_listand add those path to the modified_paths" + Environment.NewLine);
            sb.Append("foreach($item in $appdata_list)" + Environment.NewLine);
            sb.Append("{" + Environment.NewLine);
            sb.Append("foreach ($profile in $userProfiles) {" + Environment.NewLine);
            sb.Append("$CSIDLPath=Join-Path -Path $profile.FullName -ChildPath \"AppData\\Roaming\"" + Environment.NewLine);
            sb.Append("$filePath=Join-Path -Path $CSIDLpath -childPath $item" + Environment.NewLine);
            sb.Append("$modifiedPaths.add($filePath) | Out-Null" + Environment.NewLine);
            sb.Append("}" + Environment.NewLine);
            sb.Append("}" + Environment.NewLine);

            sb.Append("foreach($item in $Localappdata_list)" + Environment.NewLine);
            sb.Append("{" + Environment.NewLine);
            sb.Append("foreach ($profile in $userProfiles) {" + Environment.NewLine);
            sb.Append("$CSIDLPath=Join-Path -Path $profile.FullName -ChildPath \"AppData\\Local\"" + Environment.NewLine);
            sb.Append("$filePath=Join-Path -Path $CSIDLpath -childPath $item" + Environment.NewLine);
            sb.Append("$modifiedPaths.add($filePath) | Out-Null" + Environment.NewLine);
            sb.Append("}" + Environment.NewLine);
            sb.Append("}" + Environment.NewLine);

            sb.Append("foreach($item in $userprofile_list)" + Environment.NewLine);
            sb.Append("{" + Environment.NewLine);
            sb.Append("foreach ($profile in $userProfiles) {" + Environment.NewLine);
            sb.Append("$filePath=Join-Path -Path $profile.FullName -ChildPath $item" + Environment.NewLine);
            sb.Append("$modifiedPaths.add($filePath) | Out-Null" + Environment.NewLine);
            sb.Append("}" + Environment.NewLine);
            sb.Append("}" + Environment.NewLine);

            sb.Append("#Add modified path to the paths array." + Environment.NewLine);
            // The re-rooted paths are appended, so the original system-profile paths stay in
            // $paths and are checked first by the file functions.
            sb.Append("$paths+=$modifiedPaths" + Environment.NewLine);

            sb.Append("########################################END ADD BLOCK-CSIDL############################" + Environment.NewLine);
            sb.Append("}" + Environment.NewLine);
            return sb.ToString();
        }
    }
}
