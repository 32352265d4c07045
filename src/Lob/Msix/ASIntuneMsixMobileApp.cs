/*
 * Turns an MSIX package description into Microsoft Graph WindowsUniversalAppX objects and import
 * row strings. ToCreate builds the object for a first upload. It uses fixed desktop, Windows 10
 * and x64 targeting, and falls back to values derived from the source file when none are given.
 * ToUpdate builds a separate patch that merges this object's values with an app already in Intune.
 * GetCustomDataInserts formats numbered field strings from import data.
 */
namespace IntunePlugin.Lob.Msix
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Text;
    using Extensions;
    using Microsoft.Graph;
    using PluginInfo;

    public class ASIntuneMsixMobileApp : ASIntuneMobileApp
    {
        /// <summary>
        /// Gets or sets the Identity name for MSIX
        /// </summary>
        public string IdentityName { get; set; }

        /// <summary>
        /// Gets or sets whether the App is a Bundle
        /// </summary>
        public bool? IsBundle { get; set; }

        /// <summary>
        /// Gets or sets the version number of the MSIX application
        /// </summary>
        public string IdentityVersion { get; set; }

        /// <summary>
        /// Get the Universal App that is to be created.
        /// </summary>
        /// <returns></returns>
        public MobileApp ToCreate()
        {
            var msix = new WindowsUniversalAppX();

            SetMandatoryProperties(msix);
            SetBasicProperties(msix);

            // When IdentityName is null, the file name without its extension is used: a SourceFile
            // of pkgs\tool.v2.msix gives tool.v2. An empty IdentityName is kept, since ?? only
            // replaces null.
            msix.IdentityName = IdentityName ?? Path.GetFileNameWithoutExtension(SourceFile);
            msix.IdentityVersion = IdentityVersion;
            msix.IsBundle = IsBundle;
            // Targeting is fixed rather than read from any property: desktop devices, Windows 10
            // as the minimum with 8.0 and 8.1 off, and x64 only.
            msix.ApplicableDeviceTypes = WindowsDeviceType.Desktop;
            msix.MinimumSupportedOperatingSystem = new WindowsMinimumOperatingSystem()
            {
                V10_0 = true,
                V8_0 = false,
                V8_1 = false
            };

            msix.ApplicableArchitectures = WindowsArchitecture.X64;
            // The publisher hash is the Base64 of the UTF-8 bytes of msix.FileName, so FileName
            // must be set before this line, which within this method can only happen in the helper
            // calls above. A null FileName makes GetBytes throw ArgumentNullException. For
            // example, a FileName of a.msix (6 bytes) gives YS5tc2l4.
            msix.IdentityPublisherHash = Convert.ToBase64String(Encoding.UTF8.GetBytes(msix.FileName));
            return msix;
        }

        public WindowsUniversalAppX ToUpdate(MobileApp existingApp)
        {
            // If Cast gives null, the method returns null with no update built.
            var existingMsiApp = existingApp.Cast<WindowsUniversalAppX>();

            if (existingMsiApp == null)
            {
                return null;
            }

            // IdentityVersion is the only identity field merged here. The text fields go through
            // GetUpdatedValue with the new value first, while IsFeatured is copied straight and
            // replaces the stored flag.
            var updateMsix = new WindowsUniversalAppX();

            UpdateMandatoryProperties(updateMsix, existingMsiApp);
            updateMsix.IdentityVersion = GetUpdatedValue(IdentityVersion, existingMsiApp.IdentityVersion);
            updateMsix.Notes = GetUpdatedValue(Notes, existingMsiApp.Notes);
            updateMsix.Owner = GetUpdatedValue(Owner, existingMsiApp.Owner);
            updateMsix.Developer = GetUpdatedValue(Developer, existingMsiApp.Developer);
            updateMsix.IsFeatured = IsFeatured;
            updateMsix.InformationUrl = GetUpdatedValue(InformationUrl, existingMsiApp.InformationUrl);
            updateMsix.PrivacyInformationUrl = GetUpdatedValue(PrivacyInformationUrl, existingMsiApp.PrivacyInformationUrl);
            SetImage(updateMsix, Image);

            return updateMsix;
        }

        /// <summary>
        /// Gets the CustomData Inserts for a new MSIX application
        /// </summary>
        /// <param name="importData"></param>
        /// <param name="msixTemplate"></param>
        /// <returns></returns>
        public List<string> GetCustomDataInserts(IImportData importData, string msixTemplate)
        {
            // Entries follow the MSI layout: msixTemplate with a field number as {0} and a value
            // as {1}, where a bool formats as False and null as an empty string. Numbers 3 and 8
            // are not added, so the list holds ten entries.
            var inserts = new List<string>();

            inserts.Add(string.Format(msixTemplate, 1, importData.ProductName?.ReplaceEscapeCharsForSql()));
            inserts.Add(string.Format(msixTemplate, 2, importData.Manufacturer.ReplaceEscapeCharsForSql()));
            inserts.Add(string.Format(msixTemplate, 4, null));                                                                  // PrivacyInformationUrl
            inserts.Add(string.Format(msixTemplate, 5, false));                                                                 // IsFeatured
            inserts.Add(string.Format(msixTemplate, 6, null));                                                                  // InformationUrl
            inserts.Add(string.Format(msixTemplate, 7, null));                                                                  // Owner
            inserts.Add(string.Format(msixTemplate, 9, null));                                                                  // MinimumSupportedOperatingSystem
            inserts.Add(string.Format(msixTemplate, 10, null));                                                                 // DisplayVersion
            inserts.Add(string.Format(msixTemplate, 11, null));                                                                 // ProductCode
            inserts.Add(string.Format(msixTemplate, 12, null));                                                                 // Developer

            return inserts;
        }
    }
}
