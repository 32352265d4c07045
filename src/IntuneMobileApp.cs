/*
 * Abstract base holding the metadata of an app to publish through Microsoft Graph and copying it
 * onto Graph app objects. SetBasicProperties fills optional fields of a MobileLobApp, while
 * SetMandatoryProperties fills DisplayName, Description and Publisher on any MobileApp after
 * passing each through ThrowExceptionIfNullorEmpty.
 */
using IntunePlugin.Extensions;
using Microsoft.Graph;
using System.IO;

namespace IntunePlugin
{
    public abstract class IntuneMobileApp
    {
        public string Id { get; set; }

        public string Publisher { get; set; }

        public string Description { get; set; }

        public string DisplayName { get; set; }

        public bool? IsFeatured { get; set; }

        public string Developer { get; set; }

        public string Owner { get; set; }

        public string Notes { get; set; }

        public string SourceFile { get; set; }

        public string InformationUrl { get; set; }

        public string PrivacyInformationUrl { get; set; }

        public string Category { get; set; }

        /// <summary>
        /// Get file name of source file
        /// </summary>
        public string FileName
        {
            get
            {
                // A null SourceFile gives an empty string; otherwise only the last path part is
                // kept, so C:\apps\setup.msi yields setup.msi.
                if(SourceFile == null)
                {
                    return string.Empty;
                }
                return Path.GetFileName(SourceFile);
            }
        }

        public string SpsApplicationName { get; set; }

        internal void SetBasicProperties(MobileLobApp mobileApp)
        {
            mobileApp.Notes = Notes;
            mobileApp.Owner = Owner;
            mobileApp.Developer = Developer;
            mobileApp.IsFeatured = IsFeatured;
            mobileApp.PrivacyInformationUrl = PrivacyInformationUrl;
            mobileApp.InformationUrl = InformationUrl;
            // Calls Path.GetFileName directly rather than the FileName property, so a null
            // SourceFile leaves null here instead of an empty string; Category, Id and the
            // mandatory fields are not copied.
            mobileApp.FileName = Path.GetFileName(SourceFile);
        }

        internal virtual void SetMandatoryProperties(MobileApp mobileApp)
        {
            // Checks run in this order, so DisplayName is reported first when several are empty,
            // and fields after a failing one stay unset.
            mobileApp.DisplayName = DisplayName.ThrowExceptionIfNullorEmpty(nameof(DisplayName));
            mobileApp.Description = Description.ThrowExceptionIfNullorEmpty(nameof(Description));
            mobileApp.Publisher = Publisher.ThrowExceptionIfNullorEmpty(nameof(Publisher));
        }
    }
}
