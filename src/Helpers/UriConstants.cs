/*
 * Relative path segments such as $ref, plus the login authority format, the Graph resource URL and
 * the single permission scope requested.
 */
namespace IntunePlugin
{
    public static class UriConstants
    {
        internal const string ContentVersions = "contentVersions";
        internal const string Files = "files";
        internal const string Commit = "commit";
        internal const string RenewUpload = "renewUpload";
        internal const string Categories = "categories";
        internal const string Ref = "$ref";

        internal const string AadInstance = "https://login.microsoftonline.com/{0}";
        internal const string Resource = "https://graph.microsoft.com";

        internal static readonly string[] Scopes = new[] { "DeviceManagementApps.ReadWrite.All" };
    }
}
