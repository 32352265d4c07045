/*
 * Wraps a Graph client built around one access token. The constructor installs an authentication
 * provider that puts a bearer header with that token on each request, and it keeps the token for
 * assignment calls that take it directly. Publishing goes through a publisher from
 * LobApplicationFactory, approval goes through LobApplicationPublishClient's assignment call, and
 * deletion calls Graph directly.
 */
namespace IntunePlugin.GraphApi
{
    using System.Collections.Generic;
    using System.Net.Http;
    using System.Net.Http.Headers;
    using System.Threading.Tasks;
    using Authentication;
    using Welrotec.PatchPublisher.Core.Model.Intune;
    using Welrotec.PatchPublisher.Core.Model.SPS;
    using Extensions;
    using Microsoft.Graph;

    public class GraphApiClient
    {
        private readonly IGraphServiceClient _client;

        private readonly IDeviceAppManagementRequestBuilder _deviceManagement;

        private readonly MessageContext _messageContext;

        private readonly string _accessToken;

        public GraphApiClient(string accessToken, MessageContext messageContext)
        {
            _client = new GraphServiceClient(Constants.BaseUri,
                new DelegateAuthenticationProvider((requestMessage) => 
                {
                    requestMessage.Headers.Authorization =
                        new AuthenticationHeaderValue("bearer", accessToken);
                    return Task.FromResult(0);
                }));
            _accessToken = accessToken;
            _deviceManagement = _client.DeviceAppManagement;
            _messageContext = messageContext;
        }

        public async Task<Response> PublishLobApplicationAsync(IntuneMobileApp application, 
            List<IntuneAssignmentsModel> assignmentConnectionsList, List<AdditionalPackage> additionalPackageList,
            string fileName, IntuneDeploymentData intuneDeploymentData)
        {
            // A new factory and publisher are built on each call, and they share this client and
            // message context.
            var factory = new Lob.LobApplicationFactory(_client, _messageContext);
            var publisher = factory.CreatePublisher();
            return await publisher.CreateAsync(application, assignmentConnectionsList, additionalPackageList,
                fileName, intuneDeploymentData);
        }

        public async Task<HttpResponseMessage> ApproveLobApplicationAsync(string applicationId,
            List<IntuneAssignmentsModel> assignmentConnectionsList)
        {
            // The client gets null as its third constructor argument, and the token reaches
            // AssignMobileAppAsync as a parameter.
            Lob.LobApplicationPublishClient publishClient = new Lob.LobApplicationPublishClient(_client, _messageContext, null);
            return await publishClient.AssignMobileAppAsync(applicationId,  assignmentConnectionsList, _accessToken);
        }

        public async Task<Response> DeleteApplicationAsync(string applicationId)
        {
            try
            {
                await _deviceManagement.MobileApps[applicationId].Request().DeleteAsync();
                return new Response { Success = true };
            }
            catch (ServiceException e)
            {
                // Only ServiceException is caught: its message is posted and returned as a failed
                // Response holding the whole message chain. Any other exception propagates to the
                // caller.
                _messageContext.PostMessage(e.Message);
                return e.ToErrorResponse<Response>();
            }
        }
    }
}
