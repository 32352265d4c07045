/*
 * Reads Intune mobile app categories through the Graph client and works out category changes for
 * an app. Lookups by id fetch every category and filter in memory. The add and remove helpers
 * compare the existing and updated lists by Id and return the set differences.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using IntunePlugin.Extensions;
using Microsoft.Graph;

namespace IntunePlugin.GraphApi
{
    public class AppCategoryClient
    {
        readonly IGraphServiceClient _client;

        public AppCategoryClient(IGraphServiceClient graphServiceClient)
        {
            _client = graphServiceClient;
        }

        /// <summary>
        /// Requests the first page, then uses GetAllRecordsAsync to gather the records from that
        /// page onward.
        /// </summary>
        public async Task<IEnumerable<MobileAppCategory>> GetAllAppCategoriesAsync()
        {
            var allAppCategoriesPage = await _client
                .DeviceAppManagement
                .MobileAppCategories
                .Request()
                .GetAsync();

            var allAppCategories = await allAppCategoriesPage.GetAllRecordsAsync();
            return allAppCategories;
        }
        

        /// <summary>
        /// Ids that match no category are dropped without error. The returned sequence is lazy and
        /// filters again on each enumeration.
        /// </summary>
        public async Task<IEnumerable<MobileAppCategory>> GetMobileAppCategoriesAsync(IEnumerable<string> appCategoryIds)
        {
            var allAppCategories = await GetAllAppCategoriesAsync();

            return allAppCategories.Where(category => appCategoryIds.Contains(category.Id));
        }

        /// <summary>
        /// Categories are replaced with a new collection only when the application has category
        /// ids; otherwise the created app's categories are left as they were.
        /// </summary>
        public async Task AddAppCategoriesToMobileAppAsync(MobileApp createdApp, ASIntuneMobileApp application)
        {
            if (application.AppCategoryIds.Any())
            {
                createdApp.Categories = new MobileAppCategoriesCollectionWithReferencesPage();
                var intuneAppCategories = await GetMobileAppCategoriesAsync(application.AppCategoryIds);
                foreach (var intuneAppCategory in intuneAppCategories)
                {
                    createdApp.Categories.Add(intuneAppCategory);
                }
            }
        }

        public async Task<IEnumerable<MobileAppCategory>> GetAppCategoriesForAppAsync(string mobileAppId)
        {
            var mobileApp = await _client
                .DeviceAppManagement
                .MobileApps[mobileAppId]
                .Request()
                .Expand(x => x.Categories)
                .GetAsync();

            var categories = await mobileApp.Categories.GetAllRecordsAsync();
            return categories;
        }

        /// <summary>
        /// Example: existing {A,B} and updated {B,C} give {C}. When nothing exists yet, the updated
        /// list itself is returned.
        /// </summary>
        public IEnumerable<MobileAppCategory> GetAppCategoriesToAdd(IList<MobileAppCategory> existingAppCategories,
            IList<MobileAppCategory> updatedAppCategories)
        {
            if (!existingAppCategories.Any())
            {
                return updatedAppCategories;
            }

            var categoryIdsToAdd = updatedAppCategories.Select(x => x.Id).Except(existingAppCategories.Select(x => x.Id));
            return updatedAppCategories.Where(x => categoryIdsToAdd.Contains(x.Id)).ToList();
        }

        /// <summary>
        /// Example: existing {A,B} and updated {B,C} give {A}. The result is a lazy query over the
        /// existing list.
        /// </summary>
        public IEnumerable<MobileAppCategory> GetAppCategoriesToRemove(IList<MobileAppCategory> existingAppCategories,
            IList<MobileAppCategory> updatedAppCategories)
        {
            if (!existingAppCategories.Any())
            {
                return Enumerable.Empty<MobileAppCategory>();
            }

            var categoryIdsToDelete = existingAppCategories.Select(x => x.Id).Except(updatedAppCategories.Select(x => x.Id));
            
            return existingAppCategories.Where(x => categoryIdsToDelete.Contains(x.Id));
        }
    }
}
