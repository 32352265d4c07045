/*
 * Turns an MSI line-of-business app description into Microsoft Graph WindowsMobileMSI objects, and
 * into row strings for a data import. ToCreate builds the full object for a first upload. ToUpdate
 * builds a separate patch object that merges this object's values with those of an app already in
 * Intune. GetCustomDataInserts formats one string per numbered field from import data. The
 * MSI-specific properties are assigned after the shared ones filled by the SetMandatoryProperties,
 * SetBasicProperties and UpdateMandatoryProperties calls.
 */
namespace IntunePlugin.Lob.Msi
{
    using System.Collections.Generic;
    using System.IO;
    using Extensions;
    using Microsoft.Graph;
    using PluginInfo;

    public class ASIntuneMsiMobileApp : ASIntuneMobileApp
    {
        // ******************************** Mandatory Fields ********************************

        /// <summary>
        /// Gets or sets the command line to launch the MSI Application
        /// </summary>
        public string CommandLine { get; set; }

        /// <summary>
        /// Gets or sets the ProductCode for the MSI application
        /// </summary>
        public string ProductCode { get; set; }

        /// <summary>
        /// Gets or sets the version number of the MSI application
        /// </summary>
        public string ProductVersion { get; set; }

        // ******************************** Additional Fields ********************************

        /// <summary>
        /// Gets or sets whether version detection should be ignored
        /// </summary>
        public bool IgnoreVersionDetection { get; set; }

        /// <summary>
        /// Gets the MSI MobileApp object.
        /// </summary>
        public WindowsMobileMSI ToCreate()
        {
            // The source file is checked before any object is built, so nothing is created for a
            // missing package and the caller gets a FileNotFoundException instead.
            if (!File.Exists(SourceFile))
            {
                throw new FileNotFoundException($"{SourceFile} doesn't exists.'");
            }

            var msi = new WindowsMobileMSI();

            // Shared fields are filled first, and the MSI-specific assignments run afterwards, so
            // those four lines decide the final value of their properties.
            SetMandatoryProperties(msi);
            SetBasicProperties(msi);

            msi.CommandLine = CommandLine;
            msi.ProductCode = ProductCode;
            msi.ProductVersion = ProductVersion;
            msi.IgnoreVersionDetection = IgnoreVersionDetection;

            return msi;
        }

        /// <summary>
        /// Gets the CustomData Inserts for a new MSI application
        /// </summary>
        /// <param name="importData"></param>
        /// <param name="msiTemplate"></param>
        /// <returns></returns>
        public List<string> GetCustomDataInserts(IImportData importData, string msiTemplate)
        {
            // Each entry is msiTemplate formatted with a field number as {0} and a value as {1},
            // giving twelve entries numbered 1 to 12 in order. A bool is written as False, and a
            // null value is written as an empty string, including a null ProductName or
            // Manufacturer reached through ?.; with a template of ({0}, '{1}'), entry 3 becomes
            // (3, 'False').
            var inserts = new List<string>();

            inserts.Add(string.Format(msiTemplate, 1, importData.ProductName?.ReplaceEscapeCharsForSql()));
            inserts.Add(string.Format(msiTemplate, 2, importData.Manufacturer?.ReplaceEscapeCharsForSql()));
            inserts.Add(string.Format(msiTemplate, 3, false));                                                                 // IsEula
            inserts.Add(string.Format(msiTemplate, 4, null));                                                                  // PrivacyInformationUrl
            inserts.Add(string.Format(msiTemplate, 5, false));                                                                 // IsFeatured
            inserts.Add(string.Format(msiTemplate, 6, null));                                                                  // InformationUrl
            inserts.Add(string.Format(msiTemplate, 7, null));                                                                  // Owner
            // Only the values read from importData go through ReplaceEscapeCharsForSql; the fixed
            // defaults on the other lines are passed as they are.
            inserts.Add(string.Format(msiTemplate, 8, importData.GetInstallCommandLine()?.ReplaceEscapeCharsForSql()));
            inserts.Add(string.Format(msiTemplate, 9, null));                                                                  // MinimumSupportedOperatingSystem
            inserts.Add(string.Format(msiTemplate, 10, null));                                                                 // DisplayVersion
            inserts.Add(string.Format(msiTemplate, 11, null));                                                                 // ProductCode
            inserts.Add(string.Format(msiTemplate, 12, null));                                                                 // Developer

            return inserts;
        }

        public WindowsMobileMSI ToUpdate(MobileApp existingApp)
        {
            // If Cast gives null, the method returns null and builds no update object.
            var existingMsiApp = existingApp.Cast<WindowsMobileMSI>();

            if (existingMsiApp == null)
            {
                return null;
            }

            var updateMsi = new WindowsMobileMSI();

            // The update is a new object, and existingMsiApp is only read from here. Each
            // GetUpdatedValue call gets this object's value first and the stored value second.
            UpdateMandatoryProperties(updateMsi, existingMsiApp);
            updateMsi.CommandLine = GetUpdatedValue(CommandLine, existingMsiApp.CommandLine);
            updateMsi.ProductCode = GetUpdatedValue(ProductCode, existingMsiApp.ProductCode);
            updateMsi.ProductVersion = GetUpdatedValue(ProductVersion, existingMsiApp.ProductVersion);
            updateMsi.Notes = GetUpdatedValue(Notes, existingMsiApp.Notes);
            updateMsi.Owner = GetUpdatedValue(Owner, existingMsiApp.Owner);
            updateMsi.Developer = GetUpdatedValue(Developer, existingMsiApp.Developer);
            updateMsi.InformationUrl = GetUpdatedValue(InformationUrl, existingMsiApp.InformationUrl);
            updateMsi.PrivacyInformationUrl = GetUpdatedValue(PrivacyInformationUrl, existingMsiApp.PrivacyInformationUrl);
            // IsFeatured and IgnoreVersionDetection are copied straight from this object rather
            // than merged, so the update always carries this object's flags, even when they differ
            // from the stored ones.
            updateMsi.IsFeatured = IsFeatured;
            updateMsi.IgnoreVersionDetection = IgnoreVersionDetection;
            SetImage(updateMsi, Image);

            return updateMsi;
        }
    }
}
