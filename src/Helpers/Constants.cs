/*
 * Shared string constants for Microsoft Graph calls and user-facing errors, plus AuthErrorMap,
 * which turns an authentication error key into a readable message; it holds the same five entries
 * as ErrorConstants.AuthErrorMap.
 */
using System.Collections.Generic;

namespace IntunePlugin
{
    public static class Constants
    {
        public const string BaseUri = "https://graph.microsoft.com/v1.0";

        internal const string AadInstance = "https://login.microsoftonline.com/{0}";
        internal const string Resource = "https://graph.microsoft.com";

        /// <summary>
        /// Formatted with one argument through the {0} placeholder; MandatoryPropertyError below
        /// has no placeholder and is only a sentence fragment.
        /// </summary>
        public const string AuthTokenError = "Error occured while acquiring auth token: {0}";
        public const string MandatoryPropertyError = "is a mandatory property and cannot be empty";
        public const string ExtractDirectory = "Extract";
        public const string MSIFILEEXTENSION = ".msi";
        public const string EXEFILEEXTENSION = ".exe";
        /// <summary>
        /// Also ends with EXEFILEEXTENSION, so a suffix test on file names should check this value
        /// before that one.
        /// </summary>
        public const string SFXEXEFILEEXTENSION = ".sfx.exe";
        public const string PS1FILEEXTENSION = ".ps1";
        public const string INTUNEFOLDER = "Intune";

        public static Dictionary<string, string> AuthErrorMap = new Dictionary<string, string>
        {
            {"700016", "Specified client id is invalid. Check logs for more details."},
            {"90002", "Specified tenant is invalid. Check logs for more details."},
            {"invalid_tenant", "Specified tenant is invalid. Check logs for more details."},
            {"7000215", "Specified client secret is invalid. Check logs for more details."},
            {"client_id_must_be_guid", "Specified client id is invalid. Check logs for more details."}
        };
    }
}
