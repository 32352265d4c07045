/*
 * Holds a Win32 application's settings and turns them into the Graph Win32LobApp that is posted to
 * create it. ToCreate fills the shared properties through the base class, takes the setup file
 * path from the extracted package, copies the install settings and refuses an app without a
 * detection rule.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using IntunePlugin.Lob.Intunewin.Extractor;
using Microsoft.Graph;

namespace IntunePlugin.Lob.Win32
{
    /// <summary>
    /// Win32 application to be published to Intune as a .intunewin package.
    /// </summary>
    public class IntuneWin32MobileApp : IntuneMobileApp
    {
        /// <summary>
        /// When null, Win32ApplicationPublisher packs the folder that holds SourceFile instead.
        /// </summary>
        public string RootSourceFolder { get; set; }

        public WindowsArchitecture ApplicableArchitectures { get; set; }

        public string InstallCommandLine { get; set; }

        public string UninstallCommandLine { get; set; }

        public string MinimumSupportedWindowsRelease { get; set; }

        public IEnumerable<Win32LobAppRule> Rules { get; set; }

        public Win32LobAppInstallExperience InstallExperience { get; set; }

        public IEnumerable<Win32LobAppReturnCode> ReturnCodes { get; set; }

        public Win32LobApp ToCreate(IntuneWinPackage intuneWinPackage)
        {
            var win32LobApp = new Win32LobApp();
            SetMandatoryProperties(win32LobApp);
            SetBasicProperties(win32LobApp);
            // The null-conditional chain leaves the setup path null, rather than throwing, when no
            // package or application info is given.
            win32LobApp.SetupFilePath = intuneWinPackage?.IntuneApplicationInfo?.SetupFile;
            win32LobApp.InstallCommandLine = InstallCommandLine;
            win32LobApp.UninstallCommandLine = UninstallCommandLine;
            win32LobApp.ApplicableArchitectures = ApplicableArchitectures;
            win32LobApp.MinimumSupportedWindowsRelease = MinimumSupportedWindowsRelease;
            win32LobApp.InstallExperience = InstallExperience;
            win32LobApp.ReturnCodes = ReturnCodes;

            // All is true for an empty list, so no rules at all also throws; in CreateAsync this
            // happens before anything is posted to Intune.
            if (Rules.All(x => x.RuleType != Win32LobAppRuleType.detection))
            {
                throw new Exception("The " + DisplayName + " Win32LobApp(intunewin) must have at least one detection rule specified.");
            }

            win32LobApp.Rules = Rules;
            return win32LobApp;
        }
    }
}
