/*
 * Sends raw HTTP requests through a Graph client's own authentication and HTTP provider, for URLs
 * built outside the typed request builders. The three POST helpers differ only in the body they
 * send. They and GetAsync all go through SendAsync, which authenticates the request, sends it, and
 * either deserializes the body into T or throws.
 */
namespace IntunePlugin.GraphApi
{
    using System;
    using System.Net.Http;
    using System.Net.Http.Headers;
    using System.Threading.Tasks;
    using Microsoft.Graph;
    using Newtonsoft.Json;

    internal static class GraphClientExtensions
    {
        public static async Task<T> PostByteAsync<T>(this IGraphServiceClient client, string requestUri,
            object requestBody)
        {
            // Serializes the object to JSON and sends the UTF-8 bytes labelled application/json.
            ByteArrayContent content =
                new ByteArrayContent(
                    System.Text.Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(requestBody)));
            content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
            HttpRequestMessage requestMessage = new HttpRequestMessage(HttpMethod.Post, requestUri)
            {
                Content = content
            };
            return await SendAsync<T>(client, requestMessage);
        }

        public static async Task<T> PostStringAsync<T>(this IGraphServiceClient client, string requestUri,
            string requestBody)
        {
            HttpRequestMessage requestMessage =
                new HttpRequestMessage(HttpMethod.Post, requestUri);
            // StringContent without a media type sends the text as text/plain in UTF-8.
            requestMessage.Content = new StringContent(requestBody);
            return await SendAsync<T>(client, requestMessage);
        }

        public static async Task<T> PostJsonAsync<T>(this IGraphServiceClient client, string requestUri, 
            string requestBody)
        {
            // Sends already-serialized JSON with an application/json content type, for callers
            // that build the body text themselves.
            StringContent content = new StringContent(requestBody, 
                new System.Text.UTF8Encoding(true), "application/json");
            HttpRequestMessage requestMessage = new HttpRequestMessage(HttpMethod.Post, requestUri)
            {
                Content = content
            };
            return await SendAsync<T>(client, requestMessage);
        }

        private static async Task<T> SendAsync<T>(IBaseClient client, HttpRequestMessage requestMessage)
        {
            // Runs the client's authentication provider, which in GraphApiClient sets the bearer
            // header; without this step the request would go out with no token.
            await client.AuthenticationProvider.AuthenticateRequestAsync(requestMessage);
            HttpResponseMessage response = await client.HttpProvider.SendAsync(requestMessage);
            if (response.IsSuccessStatusCode)
            {
                string responseBody = await response.Content.ReadAsStringAsync();
                return client.HttpProvider.Serializer.DeserializeObject<T>(responseBody);
            }

            // Any non-success status becomes a ServiceException whose code is the status name,
            // such as "NotFound", and whose message is the raw response body.
            Error error = new Error
            {
                Code = response.StatusCode.ToString(),
                Message = await response.Content.ReadAsStringAsync()
            };
            throw new ServiceException(error, null);
        }

        public static async Task<T> GetAsync<T>(this IGraphServiceClient client, string requestUri)
        {
            HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, requestUri);
            return await SendAsync<T>(client, request);
        }
    }
}
