/*
 * Looks up, creates and links Intune mobile app categories through the Graph client it is given.
 * Each lookup fetches the full category list, blocks on it synchronously, and matches display
 * names ignoring case. AddApplicationCategoryAsync turns a name into an Id through
 * GetMobileAppCategory, so the category must already exist when it runs;
 * LobApplicationPublishClient creates it first when it is missing. Failures are posted to the
 * message context and rethrown as a new Exception that carries only a message.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.Graph;
using System.Linq;
using IntunePlugin.Extensions;
using IntunePlugin.GraphApi;

namespace IntunePlugin.Lob
{
    public class AppCategoryPublishClient
    {
        private readonly IGraphServiceClient _client;
        private readonly MessageContext _messageContext;

        public AppCategoryPublishClient(IGraphServiceClient client, MessageContext messageContext)
        {
            _client = client;
            _messageContext = messageContext;
        }

        public async Task<IEnumerable<MobileAppCategory>> GetAllAppCategoriesAsync()
        {
            var allCategories = await _client.DeviceAppManagement.MobileAppCategories.Request().GetAsync();
            // The first page from GetAsync is handed to GetAllRecordsAsync, and its result is the
            // set that callers match against.
            return await allCategories.GetAllRecordsAsync();
        }

        public bool IsAppCategoryExists(string appCategory)
        {
            // Converts the categories to Id/display-name pairs; a name matches if it equals
            // appCategory ignoring case, so "Utilities" and "utilities" count as the same
            // category.
            var existingCategory = AsyncExecutor.RunSync(() => GetAllAppCategoriesAsync())
                .ConvertToDictionary()
                .Where(x => x.Value.Equals(appCategory, StringComparison.OrdinalIgnoreCase));

            return existingCategory.Count() > 0;
        }

        public MobileAppCategory GetMobileAppCategory(string appCategory)
        {
            // Same lookup as IsAppCategoryExists; if no name matches, FirstOrDefault gives the
            // default pair, so the returned category has a null Id and DisplayName.
            var existingCategory = AsyncExecutor.RunSync(() => GetAllAppCategoriesAsync())
                .ConvertToDictionary()
                .Where(x => x.Value.Equals(appCategory, StringComparison.OrdinalIgnoreCase))
                .FirstOrDefault();

            // Builds a new object holding only the matched Id and name rather than returning a
            // fetched entity.
            MobileAppCategory appCategoryDef = new MobileAppCategory();
            appCategoryDef.Id = existingCategory.Key;
            appCategoryDef.DisplayName = existingCategory.Value;
            return appCategoryDef;
        }

        internal async Task AddCategoryAsync(string appCategory)
        {
            try
            {
                await _client.DeviceAppManagement.MobileAppCategories.Request().AddAsync(new MobileAppCategory
                {
                    DisplayName = appCategory
                });
            }
            catch (Exception)
            {
                Log($"Error occured while adding app category: {{0}} \"{appCategory}\"");
                throw new Exception($"Error occured while adding app category: {{0}} \"{appCategory}\"");
            }
        }

        internal async Task AddApplicationCategoryAsync(GraphApiUriBuilder uriBuilder, string mobileAppId, string appCategory)
        {
            MobileAppCategory existingCategory = null;
            try
            {
                existingCategory = GetMobileAppCategory(appCategory);
                // The body is an OData reference whose @odata.id is the category's URI, posted to
                // the URI built for adding a category to mobileAppId.
                var requestBody = @"{'@odata.id': '" + uriBuilder.BuildCategoryUri(existingCategory.Id) + @"'}";
                await _client.PostJsonAsync<Entity>(uriBuilder.BuildAddAppCategoryUri(mobileAppId), requestBody);
            }
            catch (Exception)
            {
                Log(string.Format(ErrorConstants.AddCategoryError, existingCategory.DisplayName));
                throw new Exception(string.Format(ErrorConstants.AddCategoryError, existingCategory.DisplayName));
            }
        }

        protected void Log(string text)
        {
            _messageContext.PostMessage(text);
        }
    }
}
