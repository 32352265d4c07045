/*
 * Message texts for upload, authentication, resource extraction and app category failures. Entries
 * containing {0} or {1} are composite format strings: DeleteCategoryError takes two arguments, the
 * other placeholder entries take one, and the rest are used as they stand.
 */
using System.Collections.Generic;

namespace IntunePlugin
{
    public static class ErrorConstants
    {

        public const string FileUploadStatusNot = "File upload state is not success: {0}";
        public const string FileReqNotComplete = "File request did not complete in the allotted time.";
        public const string SilentAuthFailed = "Acquiring auth token silently. Error from silent attempt: {0}";
        public const string InteractiveAuthFailed = "Error Acquiring Token (Interactive): {0}";
        public const string AuthTokenError = "Error occured while acquiring auth token: {0}";
        public const string IconError = "Error extracting Intune plugin icon!";
        public const string ScriptError = "Error extracting Intune custom table creation script!";
        public const string MandatoryPropertyError = "is a mandatory property and cannot be empty";
        public const string AddCategoryError = "Error occured while adding app category: {0}";
        /// <summary>
        /// Argument order matters: {0} is the category and {1} the error text.
        /// </summary>
        public const string DeleteCategoryError = "Error occured while removing app category: {0}, error: {1}";

        /// <summary>
        /// Lookup is by exact, case-sensitive key with the default comparer; two keys share the
        /// tenant message and two share the client id message, so the mapping is many-to-one.
        /// </summary>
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
