using IntunePlugin.Extensions;
using Microsoft.Identity.Web;
using System;
using System.Globalization;
using System.Threading.Tasks;

namespace IntunePlugin.Authentication
{
    /// <summary>
    /// Graph API AUTH Client
    /// </summary>
    public class GraphApiAuthClient
    {
        /// <summary>
        /// The report message callback.
        /// </summary>
        private readonly Action<string> reportMessage;

        /// <summary>
        /// Initializes a new instance of the <see cref="GraphApiAuthClient" /> class.
        /// </summary>
        /// <param name="reportMessage">The report message.</param>
        public GraphApiAuthClient(Action<string> reportMessage)
        {
            this.reportMessage = reportMessage;
        }

        /// <summary>
        /// Tests connection Asynchronous.
        /// </summary>
        /// <param name="authContext">The authentication context.</param>
        /// <returns>Authentication response.</returns>
        public async Task<Response> TestConnection(GraphApiAuthContext authContext)
        {
            return await this.GetAccessTokenUsingClientSecretAsync(authContext);
        }

        /// <summary>
        /// Gets the access token using client secret asynchronous.
        /// </summary>
        /// <param name="authContext">The authentication context.</param>
        /// <returns>The access token.</returns>
        private async Task<Response> GetAccessTokenUsingClientSecretAsync(GraphApiAuthContext authContext)
        {
            try
            {
                // Formats the tenant id into the authority template; invariant culture keeps the
                // URI independent of the machine locale.
                var authority = string.Format(CultureInfo.InvariantCulture, Constants.AadInstance, authContext.DeploymentData.TenantId);
                // A new confidential client and in-memory cache are built on every call, so a
                // token is never reused across calls.
                var context = TokenCacheExtensions.AddInMemoryTokenCache(Microsoft.Identity.Client.ConfidentialClientApplicationBuilder
                                                                            .Create(authContext.DeploymentData.ClientId)
                                                                            .WithClientSecret(authContext.DeploymentData.ClientSecret)
                                                                            .WithAuthority(new Uri(authority), true)
                                                                            .Build());

                // The .default scope asks for the application permissions already granted to the
                // app registration; this client-credentials flow has no user.
                var newToken = await context.AcquireTokenForClient(new[] { "https://graph.microsoft.com/.default" }).ExecuteAsync();
                return AuthResponse.SuccessResult(newToken.AccessToken);
            }
            catch (Exception exception)
            {
                // Every failure, including a malformed authority or a rejected secret, comes back
                // as an error response, so callers must check Success.
                return exception.ToErrorResponse<AuthResponse>();
            }
        }

        /// <summary>
        /// Acquire service token.
        /// </summary>
        /// <param name="authContext">The authentication context.</param>
        /// <returns>AuthenticationResult acquired.</returns>
        public async Task<Response> GetAccessTokenAsync(GraphApiAuthContext authContext)
        {
            // A null context throws here; TestConnection has no such check, so there a null
            // context becomes an error response instead.
            authContext.ThrowIfNull(nameof(GraphApiAuthContext));
            return await this.GetAccessTokenUsingClientSecretAsync(authContext);
        }
    }
}
