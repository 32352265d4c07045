/*
 * Turns Win32 deployment settings into Microsoft Graph Win32LobApp objects for Intune, either as a
 * new app or as a patch of an existing one, and builds insert strings from imported data using a
 * template the caller supplies. ToCreate needs SourceFile on disk and an extracted
 * IntuneWinPackage. It fills the shared and Win32-only fields, requires at least one detection
 * rule, and then posts progress messages. ToUpdate merges text fields with the fetched app. Both
 * methods map free-text architecture through one shared helper.
 */
using AdminStudio.Utilities;
using IntunePlugin.Lob.Intunewin.Extractor;
using IntunePlugin.Extensions;
using IntunePlugin.Enums;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;


using Microsoft.Graph;
using Newtonsoft.Json;
using PluginInfo;
using Stream = System.IO.Stream;

namespace IntunePlugin.Lob.Intunewin
{
    /// <summary>
    /// Adds Win32-specific settings to the shared ASIntuneMobileApp fields; ToCreate and ToUpdate
    /// read every property, so all must be set before either call.
    /// </summary>
    public class ASIntuneWin32MobileApp : ASIntuneMobileApp
    {
        public string InstallCommand { get; set; }
        public string UninstallCommand { get; set; }
        /// <summary>
        /// The four hardware minimums are nullable and are copied as they are into the Graph
        /// object, so null leaves that requirement unset rather than zero.
        /// </summary>
        public int? MinimumCPUSpeed { get; set; }
        public int? DiskSpace { get; set; }
        public int? PhysicalMemory { get; set; }
        public int? MinimumLogicalProcessors { get; set; }
        public string OperatingSystemArchitecture { get; set; }
        public string MinimumOperatingSystem { get; set; }
        public Win32LobAppInstallExperience InstallExperience { get; set; }
        public Win32LobAppRestartBehavior DeviceRestartBehavior { get; set; }
        public RunAsAccountType InstallBehavior { get; set; }
        /// <summary>
        /// ToCreate rejects a list with no Detection rule; ToUpdate sends whatever list is set
        /// without that check.
        /// </summary>
        public IEnumerable<Win32LobAppRule> Rules { get; set; }
        public IEnumerable<Win32LobAppReturnCode> ReturnCodes { get; set; }

        /// <summary>
        /// Order matters: the file check runs before anything is built, required fields are set
        /// before the detection-rule check, and Rules is assigned and reported only after that
        /// check passes. If intuneWinPackage or its info is null, SetupFilePath stays null.
        /// </summary>
        public Win32LobApp ToCreate(IntuneWinPackage intuneWinPackage,MessageContext messsagecontext)
        {
            if (!System.IO.File.Exists(SourceFile))
            {
                throw new FileNotFoundException(SourceFile + " doesn't exists.'");
            }

            Win32LobApp win32LobApp = new Win32LobApp();
            SetMandatoryProperties(win32LobApp);
            SetBasicProperties(win32LobApp);
            SetIntunewinMandatoryProperties(win32LobApp);
            win32LobApp.SetupFilePath = intuneWinPackage?.IntuneApplicationInfo?.SetupFile;
            win32LobApp.InstallExperience = InstallExperience;
            // Text such as "32-bit, 64-bit" contains both markers and becomes
            // WindowsArchitecture.None.
            win32LobApp.ApplicableArchitectures = GetOperatingSystemArchitecture(OperatingSystemArchitecture);
            win32LobApp.MinimumFreeDiskSpaceInMB = DiskSpace;
            win32LobApp.MinimumMemoryInMB = PhysicalMemory;
            win32LobApp.MinimumNumberOfProcessors = MinimumLogicalProcessors;
            win32LobApp.MinimumCpuSpeedInMHz = MinimumCPUSpeed;
            win32LobApp.ReturnCodes = ReturnCodes;

            // All returns true for an empty list, so an empty Rules is rejected just like a list
            // holding only requirement rules.
            bool hasNoDetectionRule = Rules.All(x => x.RuleType != Win32LobAppRuleType.Detection);
            if (hasNoDetectionRule)
                throw new Exception("The " + this.DisplayName + " Win32LobApp(intunewin) must have at least one detection rule specified.");

            win32LobApp.Rules = Rules;
            UpdateRulesandReturncodeLog(Rules,ReturnCodes,messsagecontext);

            return win32LobApp;
        }

        /// <summary>
        /// Posts at most three progress messages, one for each kind present: requirement rules,
        /// detection rules and return codes. Empty collections post nothing, and the app object is
        /// not touched.
        /// </summary>
        private void UpdateRulesandReturncodeLog(IEnumerable<Win32LobAppRule> rule,IEnumerable<Win32LobAppReturnCode> returnCodes,MessageContext messsagecontext)
        {
            if (rule.Any(x => x.RuleType == Win32LobAppRuleType.Requirement))
                messsagecontext.PostMessage("Adding Additional Requirement(s) to Deployment Type.", TransactionMessageType.Progress_Informational);

            if (rule.Any(x => x.RuleType == Win32LobAppRuleType.Detection))
                messsagecontext.PostMessage("Adding Detection Rule(s) to Deployment Type.", TransactionMessageType.Progress_Informational);

            if (returnCodes.Any())
                messsagecontext.PostMessage("Adding return code(s) to Deployment Type.", TransactionMessageType.Progress_Informational);
        }

        /// <summary>
        /// Cast yields null when existingApp is not a Win32LobApp, and the method then returns null
        /// instead of throwing. Text fields go through GetUpdatedValue with the existing app's
        /// value as the second argument. IsFeatured, InstallExperience, the hardware minimums,
        /// architecture, Rules and ReturnCodes come only from this object.
        /// </summary>
        public Win32LobApp ToUpdate(MobileApp existingApp)
        {

            var existingWin32LobApp = existingApp.Cast<Win32LobApp>();
            if (existingWin32LobApp == null)
                return null;

            //build updated app object
            var updatedWin32LobApp = new Win32LobApp();
            UpdateMandatoryProperties(updatedWin32LobApp, existingWin32LobApp);
            updatedWin32LobApp.Notes = GetUpdatedValue(this.Notes, existingWin32LobApp.Notes);
            updatedWin32LobApp.Owner = GetUpdatedValue(this.Owner, existingWin32LobApp.Owner);
            updatedWin32LobApp.Developer = GetUpdatedValue(this.Developer, existingWin32LobApp.Developer);
            updatedWin32LobApp.IsFeatured = this.IsFeatured;
            updatedWin32LobApp.InformationUrl = GetUpdatedValue(this.InformationUrl, existingWin32LobApp.InformationUrl);
            updatedWin32LobApp.PrivacyInformationUrl = GetUpdatedValue(this.PrivacyInformationUrl, existingWin32LobApp.PrivacyInformationUrl);
            SetImage(updatedWin32LobApp, this.Image);

            updatedWin32LobApp.InstallCommandLine = GetUpdatedValue(this.InstallCommand, existingWin32LobApp.InstallCommandLine);
            updatedWin32LobApp.UninstallCommandLine = GetUpdatedValue(this.UninstallCommand, existingWin32LobApp.UninstallCommandLine);
            updatedWin32LobApp.InstallExperience = this.InstallExperience;
            updatedWin32LobApp.MinimumSupportedWindowsRelease = GetUpdatedValue(this.MinimumOperatingSystem, existingWin32LobApp.MinimumSupportedWindowsRelease);
            updatedWin32LobApp.ApplicableArchitectures = GetOperatingSystemArchitecture(OperatingSystemArchitecture);
            updatedWin32LobApp.MinimumFreeDiskSpaceInMB = this.DiskSpace;
            updatedWin32LobApp.MinimumMemoryInMB = this.PhysicalMemory;
            updatedWin32LobApp.MinimumNumberOfProcessors = this.MinimumLogicalProcessors;
            updatedWin32LobApp.MinimumCpuSpeedInMHz = this.MinimumCPUSpeed;
            // ToUpdate receives no package, so the setup path is kept from the existing app.
            updatedWin32LobApp.SetupFilePath = existingWin32LobApp.SetupFilePath;
            updatedWin32LobApp.Rules = this.Rules;
            updatedWin32LobApp.ReturnCodes = this.ReturnCodes;
            return updatedWin32LobApp;
        }

        /// <summary>
        /// Each value's return from ThrowExceptionIfNullorEmpty is what gets assigned; the label
        /// names the field in that call.
        /// </summary>
        private void SetIntunewinMandatoryProperties(Win32LobApp win32LobApp)
        {
            win32LobApp.InstallCommandLine = InstallCommand.ThrowExceptionIfNullorEmpty("Install command");
            win32LobApp.UninstallCommandLine = UninstallCommand.ThrowExceptionIfNullorEmpty("Uninstall command");
            win32LobApp.MinimumSupportedWindowsRelease = MinimumOperatingSystem.ThrowExceptionIfNullorEmpty("Minimum operating system");
        }

        /// <summary>
        /// Text containing both "64-bit" and "32-bit" returns None before any enum lookup.
        /// Otherwise the string is looked up with GetEnumValueFromDescription. X86 and X64 map
        /// across one-to-one, and every other value becomes None.
        /// </summary>
        private WindowsArchitecture GetOperatingSystemArchitecture(string appArchitecture)
        {
            appArchitecture.ThrowExceptionIfNullorEmpty("Operating system architecture");

            if (appArchitecture.Contains("64-bit") && appArchitecture.Contains("32-bit"))
                return WindowsArchitecture.None;

            ApplicationArchitecture filter = AdminStudio.Utilities.Provider.GeneralUtilities.GetEnumValueFromDescription<ApplicationArchitecture>(appArchitecture);

            switch (filter)
            {
                case ApplicationArchitecture.X86:
                    return WindowsArchitecture.X86;
                case ApplicationArchitecture.X64:
                    return WindowsArchitecture.X64;
                default:
                    return WindowsArchitecture.None;
            }
        }

        #region "Value import and transfer to BridgeDB"

        /// <summary>
        /// Returns one string per field, in the order added, each made by filling the template with
        /// a field index and a value. When the escaped values are null, the null-conditional passes
        /// null, which string.Format writes as empty text, the same as the literal nulls.
        /// </summary>
        public List<string> GetCustomDataInserts(IImportData importData, string intunewinTemplate)
        {
            List<string> ResultValues = new List<string>();
            ResultValues.Add(string.Format(intunewinTemplate, 1, importData.ProductName?.ReplaceEscapeCharsForSql()));
            ResultValues.Add(string.Format(intunewinTemplate, 2, importData.Manufacturer?.ReplaceEscapeCharsForSql()));
            ResultValues.Add(string.Format(intunewinTemplate, 4, null));
            // string.Format writes false as the text "False".
            ResultValues.Add(string.Format(intunewinTemplate, 5, false));
            ResultValues.Add(string.Format(intunewinTemplate, 6, null));
            ResultValues.Add(string.Format(intunewinTemplate, 7, null));
            ResultValues.Add(string.Format(intunewinTemplate, 9, null));
            ResultValues.Add(string.Format(intunewinTemplate, 10, null));
            ResultValues.Add(string.Format(intunewinTemplate, 11, null));
            ResultValues.Add(string.Format(intunewinTemplate, 12, null));
            ResultValues.Add(string.Format(intunewinTemplate, 13, importData.GetImportProperty("InstallCommandLine")?.ToString().ReplaceEscapeCharsForSql()));
            ResultValues.Add(string.Format(intunewinTemplate, 14, importData.GetImportProperty("UninstallCommandLine")?.ToString().ReplaceEscapeCharsForSql()));

            // These values do not depend on importData. Index 31 is added twice, with 0 and with
            // 1707, so the list holds two entries for it.
            ResultValues.Add(string.Format(intunewinTemplate, 15, "System"));
            ResultValues.Add(string.Format(intunewinTemplate, 16, "App install may force a device restart"));
            ResultValues.Add(string.Format(intunewinTemplate, 31, 0));
            ResultValues.Add(string.Format(intunewinTemplate, 31, 1707));
            ResultValues.Add(string.Format(intunewinTemplate, 32, 3010));
            ResultValues.Add(string.Format(intunewinTemplate, 33, 1641));
            ResultValues.Add(string.Format(intunewinTemplate, 34, 1618));

            return ResultValues;
        }
        #endregion
    }
}
