// Replacement for the Microsoft Graph .NET client v3, which no served package provides: only the
// members the Intune plug-in calls, written from its calls. Real HTTP with HttpClient, JSON with Newtonsoft.
using System;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace Microsoft.Graph
{
    public interface IAuthenticationProvider
    {
        Task AuthenticateRequestAsync(HttpRequestMessage request);
    }

    public class DelegateAuthenticationProvider : IAuthenticationProvider
    {
        private readonly Func<HttpRequestMessage, Task> _authenticateRequest;

        public DelegateAuthenticationProvider(Func<HttpRequestMessage, Task> authenticateRequest)
        {
            _authenticateRequest = authenticateRequest;
        }

        public Task AuthenticateRequestAsync(HttpRequestMessage request)
        {
            return _authenticateRequest(request);
        }
    }

    public interface ISerializer
    {
        string SerializeObject(object value);

        T DeserializeObject<T>(string value);
    }

    public class Serializer : ISerializer
    {
        public string SerializeObject(object value)
        {
            return JsonConvert.SerializeObject(value);
        }

        public T DeserializeObject<T>(string value)
        {
            return JsonConvert.DeserializeObject<T>(value);
        }
    }

    public interface IHttpProvider
    {
        ISerializer Serializer { get; }

        Task<HttpResponseMessage> SendAsync(HttpRequestMessage request);
    }

    public class HttpProvider : IHttpProvider
    {
        private static readonly HttpClient HttpClient = new HttpClient();

        public ISerializer Serializer { get; } = new Serializer();

        /// <summary>
        /// Graph's own HttpProvider.SendAsync throws a ServiceException for unsuccessful statuses.
        /// This stub returns every response as is, and only BaseRequest.SendAsync turns failures
        /// into exceptions.
        /// </summary>
        public Task<HttpResponseMessage> SendAsync(HttpRequestMessage request)
        {
            return HttpClient.SendAsync(request);
        }
    }

    public interface IBaseClient
    {
        IAuthenticationProvider AuthenticationProvider { get; }

        IHttpProvider HttpProvider { get; }
    }

    public interface IGraphServiceClient : IBaseClient
    {
        IDeviceAppManagementRequestBuilder DeviceAppManagement { get; }
    }

    public class GraphServiceClient : IGraphServiceClient
    {
        private readonly string _baseUrl;

        public GraphServiceClient(string baseUrl, IAuthenticationProvider authenticationProvider)
        {
            _baseUrl = baseUrl;
            AuthenticationProvider = authenticationProvider;
        }

        public IAuthenticationProvider AuthenticationProvider { get; }

        public IHttpProvider HttpProvider { get; } = new HttpProvider();

        public IDeviceAppManagementRequestBuilder DeviceAppManagement =>
            new DeviceAppManagementRequestBuilder(_baseUrl + "/deviceAppManagement", this);
    }

    public class Error
    {
        [JsonProperty("code")]
        public string Code { get; set; }

        [JsonProperty("message")]
        public string Message { get; set; }
    }

    public class ServiceException : Exception
    {
        public ServiceException(Error error, Exception innerException = null)
            : base($"Code: {error?.Code}\r\nMessage: {error?.Message}", innerException)
        {
            Error = error;
        }

        public Error Error { get; }

        public HttpStatusCode StatusCode { get; set; }
    }
}
