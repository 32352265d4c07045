// Request builders and requests of the Microsoft Graph client replacement (see GraphServiceClient.cs).
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace Microsoft.Graph
{
    public abstract class BaseRequestBuilder
    {
        protected BaseRequestBuilder(string requestUrl, IBaseClient client)
        {
            RequestUrl = requestUrl;
            Client = client;
        }

        public string RequestUrl { get; }

        protected IBaseClient Client { get; }
    }

    public abstract class BaseRequest : BaseRequestBuilder
    {
        protected BaseRequest(string requestUrl, IBaseClient client) : base(requestUrl, client)
        {
        }

        protected async Task<T> SendAsync<T>(HttpMethod method, object body = null)
        {
            var request = new HttpRequestMessage(method, RequestUrl);
            if (body != null)
            {
                request.Content = new StringContent(Client.HttpProvider.Serializer.SerializeObject(body), Encoding.UTF8, "application/json");
            }

            await Client.AuthenticationProvider.AuthenticateRequestAsync(request);
            using (var response = await Client.HttpProvider.SendAsync(request))
            {
                var responseBody = await response.Content.ReadAsStringAsync();
                if (!response.IsSuccessStatusCode)
                {
                    // When the body holds no error object, Graph's client uses the code
                    // generalException (itemNotFound for 404) with a generic message. This stub
                    // instead uses the status code's name as Code and the raw body as Message.
                    throw new ServiceException(ReadError(responseBody) ?? new Error { Code = response.StatusCode.ToString(), Message = responseBody })
                    {
                        StatusCode = response.StatusCode
                    };
                }

                return Client.HttpProvider.Serializer.DeserializeObject<T>(responseBody);
            }
        }

        private static Error ReadError(string responseBody)
        {
            try
            {
                return JsonConvert.DeserializeObject<ErrorResponse>(responseBody)?.Error;
            }
            catch (JsonException)
            {
                return null;
            }
        }

        private class ErrorResponse
        {
            [JsonProperty("error")]
            public Error Error { get; set; }
        }
    }

    public interface IDeviceAppManagementRequestBuilder
    {
        DeviceAppManagementMobileAppsCollectionRequestBuilder MobileApps { get; }

        DeviceAppManagementMobileAppCategoriesCollectionRequestBuilder MobileAppCategories { get; }
    }

    public class DeviceAppManagementRequestBuilder : BaseRequestBuilder, IDeviceAppManagementRequestBuilder
    {
        public DeviceAppManagementRequestBuilder(string requestUrl, IBaseClient client) : base(requestUrl, client)
        {
        }

        public DeviceAppManagementMobileAppsCollectionRequestBuilder MobileApps =>
            new DeviceAppManagementMobileAppsCollectionRequestBuilder(RequestUrl + "/mobileApps", Client);

        public DeviceAppManagementMobileAppCategoriesCollectionRequestBuilder MobileAppCategories =>
            new DeviceAppManagementMobileAppCategoriesCollectionRequestBuilder(RequestUrl + "/mobileAppCategories", Client);
    }

    public class DeviceAppManagementMobileAppsCollectionRequestBuilder : BaseRequestBuilder
    {
        public DeviceAppManagementMobileAppsCollectionRequestBuilder(string requestUrl, IBaseClient client) : base(requestUrl, client)
        {
        }

        public MobileAppRequestBuilder this[string id] => new MobileAppRequestBuilder(RequestUrl + "/" + id, Client);

        public DeviceAppManagementMobileAppsCollectionRequest Request()
        {
            return new DeviceAppManagementMobileAppsCollectionRequest(RequestUrl, Client);
        }
    }

    public class DeviceAppManagementMobileAppsCollectionRequest : BaseRequest
    {
        public DeviceAppManagementMobileAppsCollectionRequest(string requestUrl, IBaseClient client) : base(requestUrl, client)
        {
        }

        public Task<TMobileApp> AddAsync<TMobileApp>(TMobileApp mobileApp) where TMobileApp : MobileApp
        {
            return SendAsync<TMobileApp>(HttpMethod.Post, mobileApp);
        }
    }

    public class MobileAppRequestBuilder : BaseRequestBuilder
    {
        public MobileAppRequestBuilder(string requestUrl, IBaseClient client) : base(requestUrl, client)
        {
        }

        public MobileAppAssignmentsCollectionRequestBuilder Assignments =>
            new MobileAppAssignmentsCollectionRequestBuilder(RequestUrl + "/assignments", Client);

        public MobileAppRequest Request()
        {
            return new MobileAppRequest(RequestUrl, Client);
        }
    }

    public class MobileAppRequest : BaseRequest
    {
        public MobileAppRequest(string requestUrl, IBaseClient client) : base(requestUrl, client)
        {
        }

        public Task DeleteAsync()
        {
            return SendAsync<MobileApp>(HttpMethod.Delete);
        }

        public Task<MobileApp> UpdateAsync(MobileApp mobileApp)
        {
            return SendAsync<MobileApp>(new HttpMethod("PATCH"), mobileApp);
        }
    }

    public class MobileAppAssignmentsCollectionRequestBuilder : BaseRequestBuilder
    {
        public MobileAppAssignmentsCollectionRequestBuilder(string requestUrl, IBaseClient client) : base(requestUrl, client)
        {
        }

        public MobileAppAssignmentsCollectionRequest Request()
        {
            return new MobileAppAssignmentsCollectionRequest(RequestUrl, Client);
        }
    }

    public class MobileAppAssignmentsCollectionRequest : BaseRequest
    {
        public MobileAppAssignmentsCollectionRequest(string requestUrl, IBaseClient client) : base(requestUrl, client)
        {
        }

        public Task<MobileAppAssignment> AddAsync(MobileAppAssignment mobileAppAssignment)
        {
            return SendAsync<MobileAppAssignment>(HttpMethod.Post, mobileAppAssignment);
        }
    }

    public class DeviceAppManagementMobileAppCategoriesCollectionRequestBuilder : BaseRequestBuilder
    {
        public DeviceAppManagementMobileAppCategoriesCollectionRequestBuilder(string requestUrl, IBaseClient client) : base(requestUrl, client)
        {
        }

        public DeviceAppManagementMobileAppCategoriesCollectionRequest Request()
        {
            return new DeviceAppManagementMobileAppCategoriesCollectionRequest(RequestUrl, Client);
        }
    }

    public interface IDeviceAppManagementMobileAppCategoriesCollectionRequest
    {
        Task<IDeviceAppManagementMobileAppCategoriesCollectionPage> GetAsync();
    }

    public interface IDeviceAppManagementMobileAppCategoriesCollectionPage
    {
        IList<MobileAppCategory> CurrentPage { get; }

        IDeviceAppManagementMobileAppCategoriesCollectionRequest NextPageRequest { get; }
    }

    public class DeviceAppManagementMobileAppCategoriesCollectionRequest : BaseRequest, IDeviceAppManagementMobileAppCategoriesCollectionRequest
    {
        public DeviceAppManagementMobileAppCategoriesCollectionRequest(string requestUrl, IBaseClient client) : base(requestUrl, client)
        {
        }

        public Task<MobileAppCategory> AddAsync(MobileAppCategory mobileAppCategory)
        {
            return SendAsync<MobileAppCategory>(HttpMethod.Post, mobileAppCategory);
        }

        public async Task<IDeviceAppManagementMobileAppCategoriesCollectionPage> GetAsync()
        {
            var page = await SendAsync<DeviceAppManagementMobileAppCategoriesCollectionPage>(HttpMethod.Get);
            if (page.NextLink != null)
            {
                page.NextPageRequest = new DeviceAppManagementMobileAppCategoriesCollectionRequest(page.NextLink, Client);
            }

            return page;
        }
    }

    public class DeviceAppManagementMobileAppCategoriesCollectionPage : IDeviceAppManagementMobileAppCategoriesCollectionPage
    {
        [JsonProperty("value")]
        public IList<MobileAppCategory> CurrentPage { get; set; }

        [JsonProperty("@odata.nextLink")]
        public string NextLink { get; set; }

        [JsonIgnore]
        public IDeviceAppManagementMobileAppCategoriesCollectionRequest NextPageRequest { get; set; }
    }
}
