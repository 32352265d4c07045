/*
 * Builds Graph request URLs for one app entity by joining segments with "/". The content-version
 * URI is the app URL plus the entity's OData type and the content-versions segment. The files,
 * file, commit and renew-upload URIs each append segments to the previous one, so a change to an
 * earlier URI flows through all of them. The category URIs start from the category collection URL
 * instead of the entity.
 */
namespace IntunePlugin.GraphApi
{
    using Microsoft.Graph;

    internal class GraphApiUriBuilder
    {
        private readonly Entity _entity;

        private readonly IDeviceAppManagementRequestBuilder _deviceAppManagement;

        public GraphApiUriBuilder(Entity entity, IDeviceAppManagementRequestBuilder deviceAppManagement)
        {
            _entity = entity;
            _deviceAppManagement = deviceAppManagement;
        }

        public string BuildContentVersionUri()
        {
            return BuildUri(
                _deviceAppManagement.MobileApps[_entity.Id].RequestUrl,
                ODataTypeWithoutSegment(),
                UriConstants.ContentVersions);
        }

        public string BuildFilesUri(string contentVersionId)
        {
            return BuildUri(
                BuildContentVersionUri(),
                contentVersionId,
                UriConstants.Files);
        }

        public string BuildFileUri(string contentVersionId, string fileId)
        {
            return BuildUri(BuildFilesUri(contentVersionId), fileId);
        }

        public string BuildFileCommitUri(string contentVersionId, string fileId)
        {
            return BuildUri(BuildFileUri(contentVersionId, fileId), UriConstants.Commit);
        }

        public string BuildFileRenewUploadUri(string contentVersionId, string fileId)
        {
            return BuildUri(BuildFileUri(contentVersionId, fileId), UriConstants.RenewUpload);
        }

        public string BuildCategoryUri()
        {
            return BuildUri(_deviceAppManagement.MobileAppCategories.RequestUrl);
        }

        public string BuildCategoryUri(string categoryId)
        {
            return BuildUri(_deviceAppManagement.MobileAppCategories.RequestUrl, categoryId);
        }

        /// <summary>
        /// Starts from the request's RequestUrl for the given app id, not from _entity, then
        /// appends the categories and ref segments.
        /// </summary>
        public string BuildAddAppCategoryUri(string appId)
        {
            return BuildUri(_deviceAppManagement.MobileApps[appId].Request().RequestUrl, 
                UriConstants.Categories, UriConstants.Ref);
        }

        private static string BuildUri(params string[] uriSegments)
        {
            // Segments are joined as given, with no trimming, so a segment that already starts or
            // ends with "/" yields a doubled slash.
            return string.Join("/", uriSegments);
        }

        private string ODataTypeWithoutSegment()
        {
            // ODataType starts with "#", for example "#a.b", which becomes the path segment "a.b";
            // every "#" is removed, and a null ODataType throws.
            return _entity.ODataType.Replace("#", "");
        }
    }
}
