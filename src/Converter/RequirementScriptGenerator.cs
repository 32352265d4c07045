/*
 * Writes a PowerShell requirement script to disk and returns its path. The script exits 0 when a
 * base application whose version lies inside a window is found, and exits 1 otherwise. Generate
 * picks the version bounds, then calls the writer methods in a fixed order. Later script sections
 * read PowerShell variables that earlier sections define, such as $paths, $minimum_version and
 * $registry_name, so the calls cannot be reordered. Every value is placed into a double-quoted
 * PowerShell literal, so PowerShell expands any $variables inside it when the script runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace IntunePlugin.Converter
{
    internal static class RequirementScriptGenerator
    {
        /// <summary>
        /// Builds requirement_script.ps1 in outputFolder, creating the folder if needed, and
        /// returns the file's full path. resolvedPaths are the candidate files whose version is
        /// checked first; the registry is the fallback.
        /// </summary>
        internal static string Generate(SvmData svmData, List<string> resolvedPaths, string outputFolder)
        {
            if (!Directory.Exists(outputFolder)) Directory.CreateDirectory(outputFolder);
            var path = Path.Combine(outputFolder, "requirement_script.ps1");
            if (File.Exists(path)) File.Delete(path);

            // Each bound prefers one field and falls back to another when the first is null or
            // empty. For example, if MinInstalledVersion is "" and MinimumVersion is "2.0", the
            // lower bound becomes "2.0".
            string minVersion = string.IsNullOrEmpty(svmData.MinInstalledVersion) ? svmData.MinimumVersion : svmData.MinInstalledVersion;
            string maxVersion = string.IsNullOrEmpty(svmData.ApplicationVersion) ? svmData.PatchedVersion : svmData.ApplicationVersion;

            using (StreamWriter sw = File.CreateText(path))
            {
                WriteHeader(sw);
                WriteVersionVariables(sw, minVersion, maxVersion);
                WriteRegistryVariables(sw, svmData);
                // The decode loop iterates $encodedPaths, so it is written only when that array
                // was emitted.
                bool hasEncodedPaths = WriteEncodedPaths(sw, resolvedPaths);
                if (hasEncodedPaths) WriteDecodePaths(sw);
                // The profile expansion runs after decoding, so decoded non-ASCII paths are
                // expanded as well.
                WriteCsidlBlock(sw);
                WriteFilePathCheck(sw);
                // The registry step runs only if the file step never reached exit 0.
                WriteRegistryCheck(sw);
                WriteDefaultExit(sw);
            }

            return path;
        }

        private static void WriteHeader(StreamWriter sw)
        {
            sw.WriteLine("# Additional Requirements Script - Base Application Presence Check");
            sw.WriteLine("# Exit 0 = Applicable (base app present, proceed with detection)");
            sw.WriteLine("# Exit 1 = Not Applicable (base app absent, skip update entirely)");
            sw.WriteLine();
            sw.WriteLine("$ProgressPreference = 'SilentlyContinue'");
            sw.WriteLine("$WarningPreference = 'SilentlyContinue'");
            sw.WriteLine("$VerbosePreference = 'SilentlyContinue'");
            sw.WriteLine("$InformationPreference = 'SilentlyContinue'");
            sw.WriteLine();
        }

        private static void WriteVersionVariables(StreamWriter sw, string minimumVersion, string maximumVersion)
        {
            sw.WriteLine($"$minimum_version = \"{minimumVersion}\"");
            sw.WriteLine($"$maximum_version = \"{maximumVersion}\"");
            sw.WriteLine();
        }

        private static void WriteRegistryVariables(StreamWriter sw, SvmData svmData)
        {
            // An empty registry name turns off the whole registry step. An empty registry path
            // leaves only the four standard Uninstall keys.
            sw.WriteLine($"$registry_path = \"{svmData.RegistryPath}\"");
            sw.WriteLine($"$registry_name = \"{svmData.RegistryName}\"");
            sw.WriteLine($"$registry_version = \"{svmData.RegistryVersion}\"");
            sw.WriteLine();
        }

        /// <summary>
        /// Writes ASCII paths directly and non-ASCII paths as Base64-encoded strings.
        /// </summary>
        private static bool WriteEncodedPaths(StreamWriter sw, List<string> paths)
        {
            // Paths are split by whether they contain any non-ASCII character. $paths is always
            // written, even as the empty "@()", so that later "+=" appends have an array to
            // extend.
            List<string> asciiPaths = paths.Where(p => !HasNonAsciiCharacters(p)).ToList();
            List<string> unicodePaths = paths.Where(p => HasNonAsciiCharacters(p)).ToList();

            string pathsArray = string.Join(",", asciiPaths.Select(p => $"\"{p}\""));
            sw.WriteLine($"$paths = @({pathsArray})");
            sw.WriteLine();

            if (unicodePaths.Any())
            {
                string encodedArray = string.Join(",", unicodePaths.Select(path =>
                {
                    // Encoding.Unicode is UTF-16LE, which matches [System.Text.Encoding]::Unicode
                    // in the decode loop. Base64 keeps the script text pure ASCII, so these paths
                    // read the same whatever encoding the PowerShell host assumes for the file.
                    byte[] unicodeBytes = System.Text.Encoding.Unicode.GetBytes(path);
                    return $"\"{Convert.ToBase64String(unicodeBytes)}\"";
                }));
                sw.WriteLine($"$encodedPaths = @({encodedArray})");
                sw.WriteLine();
                // The return value tells Generate whether to emit the decode loop.
                return true;
            }

            return false;
        }

        private static bool HasNonAsciiCharacters(string text)
        {
            // Any char above 127 counts. For example, "ü" (252) in a folder name sends the whole
            // path to the encoded list.
            return text.Any(c => c > 127);
        }

        private static void WriteDecodePaths(StreamWriter sw)
        {
            sw.WriteLine("foreach ($encodedPath in $encodedPaths) {");
            // ExpandString expands variables such as $env:ProgramFiles inside the decoded text.
            // This matches how double-quoted ASCII paths expand in $paths.
            sw.WriteLine("    $paths += $ExecutionContext.InvokeCommand.ExpandString([System.Text.Encoding]::Unicode.GetString([System.Convert]::FromBase64String($encodedPath)))");
            sw.WriteLine("}");
            sw.WriteLine();
        }

        private static void WriteCsidlBlock(StreamWriter sw)
        {
            // Paths under the SYSTEM account's profile (config\systemprofile) are turned into
            // profile-relative tails and re-rooted under every folder in the Users directory. The
            // original paths stay in $paths.
            sw.WriteLine("if ($paths.count -gt 0) {");
            sw.WriteLine("    [System.Collections.ArrayList]$appdata_list = @()");
            sw.WriteLine("    [System.Collections.ArrayList]$Localappdata_list = @()");
            sw.WriteLine("    [System.Collections.ArrayList]$userprofile_list = @()");
            sw.WriteLine("    [System.Collections.ArrayList]$modifiedPaths = @()");
            sw.WriteLine();
            sw.WriteLine("    # UNC-safe: skip CSIDL expansion for UNC paths");
            sw.WriteLine("    $profilePath = $env:USERPROFILE");
            // The drive-letter split below assumes a path like "C:\..."; a UNC profile path
            // starting with "\\" has no drive letter, so expansion is skipped.
            sw.WriteLine("    if ($profilePath -and -not $profilePath.StartsWith(\"\\\\\")) {");
            sw.WriteLine("        $SearchDrive = $profilePath -split \"\\:\"");
            // The doubled backslashes make these strings regex patterns for the -ireplace calls
            // below. Splitting "C:\Windows\..." on ":" gives "C", and Join-Path yields
            // "C\:\\Windows\\System32\\config\\systemprofile\\Appdata\\Local", which matches the
            // literal path case-insensitively.
            sw.WriteLine("        $localappdata_path = Join-Path -Path $SearchDrive[0] -ChildPath \"\\:\\\\Windows\\\\System32\\\\config\\\\systemprofile\\\\Appdata\\\\Local\"");
            sw.WriteLine("        $appdata_path = Join-Path -Path $SearchDrive[0] -ChildPath \"\\:\\\\Windows\\\\System32\\\\config\\\\systemprofile\\\\Appdata\\\\Roaming\"");
            sw.WriteLine("        $userprofile_path = Join-Path -Path $SearchDrive[0] -ChildPath \"\\:\\\\Windows\\\\System32\\\\config\\\\systemprofile\"");
            sw.WriteLine();
            sw.WriteLine("        foreach ($path in $paths) {");
            // Roaming and Local are tested before bare systemprofile because the bare pattern also
            // matches them. For example,
            // "C:\Windows\System32\config\systemprofile\AppData\Roaming\App\app.exe" leaves the
            // tail "\App\app.exe" in $appdata_list.
            sw.WriteLine("            if ($path -match \"Windows\\\\System32\\\\config\\\\systemprofile\\\\Appdata\\\\Roaming\") {");
            sw.WriteLine("                $temp = $path -ireplace $appdata_path, \"\"");
            sw.WriteLine("                $appdata_list.add($temp) | Out-Null");
            sw.WriteLine("            }");
            sw.WriteLine("            elseif ($path -match 'Windows\\\\System32\\\\config\\\\systemprofile\\\\Appdata\\\\Local') {");
            sw.WriteLine("                $temp = $path -ireplace $localappdata_path, \"\"");
            sw.WriteLine("                $Localappdata_list.add($temp) | Out-Null");
            sw.WriteLine("            }");
            sw.WriteLine("            elseif ($path -match 'Windows\\\\System32\\\\config\\\\systemprofile') {");
            sw.WriteLine("                $temp = $path -ireplace $userprofile_path, \"\"");
            sw.WriteLine("                $userprofile_list.add($temp) | Out-Null");
            sw.WriteLine("            }");
            sw.WriteLine("        }");
            sw.WriteLine();
            sw.WriteLine("        $Drive = $profilePath -split \"\\\\\"");
            sw.WriteLine("        $users = Join-Path -Path $Drive[0] -ChildPath \"\\users\"");
            sw.WriteLine("        $userProfiles = Get-ChildItem -Path $users -Directory");
            sw.WriteLine();
            sw.WriteLine("        foreach ($item in $appdata_list) {");
            sw.WriteLine("            foreach ($profile in $userProfiles) {");
            sw.WriteLine("                $CSIDLPath = Join-Path -Path $profile.FullName -ChildPath \"AppData\\Roaming\"");
            sw.WriteLine("                $filePath = Join-Path -Path $CSIDLpath -ChildPath $item");
            sw.WriteLine("                $modifiedPaths.add($filePath) | Out-Null");
            sw.WriteLine("            }");
            sw.WriteLine("        }");
            sw.WriteLine();
            sw.WriteLine("        foreach ($item in $Localappdata_list) {");
            sw.WriteLine("            foreach ($profile in $userProfiles) {");
            sw.WriteLine("                $CSIDLPath = Join-Path -Path $profile.FullName -ChildPath \"AppData\\Local\"");
            sw.WriteLine("                $filePath = Join-Path -Path $CSIDLpath -ChildPath $item");
            sw.WriteLine("                $modifiedPaths.add($filePath) | Out-Null");
            sw.WriteLine("            }");
            sw.WriteLine("        }");
            sw.WriteLine();
            sw.WriteLine("        foreach ($item in $userprofile_list) {");
            sw.WriteLine("            foreach ($profile in $userProfiles) {");
            sw.WriteLine("                $filePath = Join-Path -Path $profile.FullName -ChildPath $item");
            sw.WriteLine("                $modifiedPaths.add($filePath) | Out-Null");
            sw.WriteLine("            }");
            sw.WriteLine("        }");
            sw.WriteLine();
            // Expanded paths are appended after the originals, so the file check tests the
            // original paths first.
            sw.WriteLine("        $paths += $modifiedPaths");
            sw.WriteLine("    }");
            sw.WriteLine("}");
            sw.WriteLine();
        }

        private static void WriteFilePathCheck(StreamWriter sw)
        {
            sw.WriteLine("# STEP 1 - File Path Check");
            sw.WriteLine("foreach ($path in $paths) {");
            sw.WriteLine("    if (Test-Path $path) {");
            sw.WriteLine("        try {");
            sw.WriteLine("            $fileItem = Get-Item $path -ErrorAction Stop");
            sw.WriteLine("            $verInfo = $fileItem.VersionInfo");
            // The version is built from the four numeric file-version fields, not the FileVersion
            // text, so it always has the dotted four-part form that [version] parses.
            sw.WriteLine("            $fileVersion = \"{0}.{1}.{2}.{3}\" -f $verInfo.FileMajorPart, $verInfo.FileMinorPart, $verInfo.FileBuildPart, $verInfo.FilePrivatePart");
            // Both bounds are inclusive. The first existing file inside the window ends the script
            // with exit 0.
            sw.WriteLine("            if (([version]$fileVersion -ge [version]$minimum_version) -and ([version]$fileVersion -le [version]$maximum_version)) {");
            sw.WriteLine("                Write-Output \"Applicable\"");
            sw.WriteLine("                exit 0");
            sw.WriteLine("            }");
            sw.WriteLine("        }");
            sw.WriteLine("        catch {");
            // A file that cannot be read, or a version cast that throws, only skips that path; the
            // loop goes on to the next one.
            sw.WriteLine("            continue");
            sw.WriteLine("        }");
            sw.WriteLine("    }");
            sw.WriteLine("}");
            sw.WriteLine();
        }

        private static void WriteRegistryCheck(StreamWriter sw)
        {
            sw.WriteLine("# STEP 2 - Registry Check (fallback)");
            sw.WriteLine("if (-not [string]::IsNullOrEmpty($registry_name)) {");
            sw.WriteLine("    $reg_paths = @(");
            sw.WriteLine("        \"HKLM:\\Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\*\",");
            sw.WriteLine("        \"HKLM:\\Software\\Wow6432Node\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\*\",");
            sw.WriteLine("        \"HKCU:\\Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\*\",");
            sw.WriteLine("        \"HKCU:\\Software\\Wow6432Node\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\*\"");
            sw.WriteLine("    )");
            sw.WriteLine();
            sw.WriteLine("    if (-not [string]::IsNullOrEmpty($registry_path)) {");
            // A configured registry path is placed first, so it is searched before the standard
            // Uninstall keys.
            sw.WriteLine("        $reg_paths = @($registry_path) + $reg_paths");
            sw.WriteLine("    }");
            sw.WriteLine();
            sw.WriteLine("    foreach ($rpath in $reg_paths) {");
            sw.WriteLine("        $apps = Get-ItemProperty $rpath -ErrorAction SilentlyContinue | Where-Object {");
            // -like with surrounding wildcards is a case-insensitive substring match on
            // DisplayName. A name of "Reader" matches any entry whose DisplayName contains it.
            sw.WriteLine("            $_.DisplayName -like \"*$registry_name*\"");
            sw.WriteLine("        }");
            sw.WriteLine();
            sw.WriteLine("        if ($apps) {");
            sw.WriteLine("            foreach ($app in $apps) {");
            // Entries without a DisplayVersion are skipped. The others are compared against the
            // same inclusive window as the file step.
            sw.WriteLine("                if ($app.DisplayVersion) {");
            sw.WriteLine("                    $currentVersion = [version]$app.DisplayVersion");
            sw.WriteLine("                    if ($currentVersion -ge [version]$minimum_version -and $currentVersion -le [version]$maximum_version) {");
            sw.WriteLine("                        Write-Output \"Applicable\"");
            sw.WriteLine("                        exit 0");
            sw.WriteLine("                    }");
            sw.WriteLine("                }");
            sw.WriteLine("            }");
            sw.WriteLine("        }");
            sw.WriteLine("    }");
            sw.WriteLine("}");
            sw.WriteLine();
        }

        private static void WriteDefaultExit(StreamWriter sw)
        {
            sw.WriteLine("# No match found - base application not present");
            // This line is reached only when no file or registry entry fell inside the version
            // window.
            sw.WriteLine("exit 1");
        }
    }
}
