/*
 * Casts Graph and plugin objects to a derived type after a null check, maps an entity to a create
 * response, and collects every app category across paged Graph results into a list or an
 * id-to-name dictionary.
 */
namespace IntunePlugin.Extensions
{
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading.Tasks;
    using Welrotec.PatchPublisher.Core.Model.SPS;
    using Microsoft.Graph;
    using static ExceptionExtensions;

    public static class EntityExtensions
    {
        /// <summary>
        /// Null input throws ArgumentNullException named after the base type; a non-null object of
        /// the wrong type throws InvalidCastException at the cast.
        /// </summary>
        public static T Cast<T>(this Response response) where T : Response
        {
            response.ThrowIfNull(nameof(Response));
            return (T) response;
        }

        public static T Cast<T>(this IntuneMobileApp mobileApp) where T : IntuneMobileApp
        {
            mobileApp.ThrowIfNull(nameof(IntuneMobileApp));
            return (T) mobileApp;
        }

        public static T Cast<T>(this MobileApp mobileApp) where T : MobileApp
        {
            mobileApp.ThrowIfNull(nameof(MobileApp));
            return (T) mobileApp;
        }

        public static Response ToCreateResponse(this Entity entity)
        {
            if (entity == null)
            {
                return PublishAppResponse.ErrorResponse("Null entity.");
            }

            return PublishAppResponse.SuccessResponse(entity.Id);
        }

        public static async Task<IEnumerable<MobileAppCategory>> GetAllRecordsAsync(
            this IDeviceAppManagementMobileAppCategoriesCollectionPage page)
        {
            var allCategories = new List<MobileAppCategory>();
            if (page.CurrentPage != null)
            {
                allCategories.AddRange(page.CurrentPage);
            }

            // The first page is already in hand, so only its NextPageRequest is passed on; a null
            // request means there was only one page.
            await LoadRemainingRecords(page.NextPageRequest, allCategories);
            return allCategories;
        }

        private static async Task LoadRemainingRecords(IDeviceAppManagementMobileAppCategoriesCollectionRequest request,
            List<MobileAppCategory> categories)
        {
            // Each request fetches one page, whose NextPageRequest becomes the next request, until
            // Graph returns no further page; the pages are appended in the order they arrive.
            while (request != null)
            {
                IDeviceAppManagementMobileAppCategoriesCollectionPage page = await request.GetAsync();
                if (page.CurrentPage != null)
                {
                    categories.AddRange(page.CurrentPage);
                }

                request = page.NextPageRequest;
            }
        }

        public static IDictionary<string, string> ConvertToDictionary(
            this IEnumerable<MobileAppCategory> appCategories)
        {
            // Duplicate category ids make ToDictionary throw ArgumentException, and a null id
            // throws as well.
            return appCategories.ToDictionary(cat => cat.Id, cat => cat.DisplayName);
        }
    }
}
