/*
 * Wraps Intune publishing in synchronous calls. The constructor gets a Graph token at once from
 * the deployment data and builds one GraphApiClient that later calls reuse. PublishPackage turns
 * svmJsonData and the source file into an Intune package, applies the configured category, and
 * publishes it with the assignments and additional packages read from the same JSON.
 * ApprovePackage sends assignments for an app that is already published, and each call blocks on
 * its async work through AsyncExecutor.RunSync.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using IntunePlugin.Authentication;
using Welrotec.PatchPublisher.Core.Model.SPS;
using IntunePlugin.Converter;
using IntunePlugin.GraphApi;
using IntunePlugin.Lob;
using IntunePlugin.PublishClient;
using Microsoft.Graph;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Serialization;
using Welrotec.PatchPublisher.Logging;
using Welrotec.PatchPublisher.Core.Model.Intune;
using IntunePlugin.Extensions;
using IntuneWinConverter;

namespace IntunePlugin.PublishClient
{
    public class IntunePublishClient
    {
        private readonly GraphApiClient client;
        private readonly IntuneDeploymentData intuneDeploymentData;
        /// <summary>
        /// Public, and replaced on every PublishPackage call with the lists from that package's
        /// JSON.
        /// </summary>
        public List<IntuneAssignmentsModel> assignmentConnectionsList;
        public List<AdditionalPackage> additionalPackagesList;

        public IntunePublishClient(IntuneDeploymentData intuneDeploymentData)
        {
            var context = new GraphApiAuthContext(intuneDeploymentData);
            var authClient = new GraphApiAuthClient(WriteLog);
            var response = AsyncExecutor.RunSync(() => authClient.GetAccessTokenAsync(context));
            AuthResponse authResponse = response.Cast<AuthResponse>();
            // The token is read with ?., so a null AuthResponse builds the client with a null
            // token.
            this.client = new GraphApiClient(authResponse?.AuthToken, new MessageContext(WriteLog));
            this.intuneDeploymentData = intuneDeploymentData;
        }

        public PublishAppResponse PublishPackage(string svmJsonData, string sourceFile, string extension)
        {
            assignmentConnectionsList = new List<IntuneAssignmentsModel>();
            additionalPackagesList = new List<AdditionalPackage>();
            var jsonBuilder = new IntuneJsonBuilder(svmJsonData);
            var package = jsonBuilder.GetIntuneJson(sourceFile, extension);
            package.Category = intuneDeploymentData.AppCategory;
            // Assignments and additional packages come from the data the builder parsed, replacing
            // the empty lists just created.
            assignmentConnectionsList = jsonBuilder._svmData.AssignmentConnections;
            additionalPackagesList = jsonBuilder._svmData.AdditionalPackages;
            // The application name is passed to the publisher as fileName.
            var fileName = jsonBuilder._svmData.ApplicationName;
            var response = AsyncExecutor.RunSync(() => client.PublishLobApplicationAsync(package, assignmentConnectionsList, additionalPackagesList, fileName, intuneDeploymentData));
            return response.Cast<PublishAppResponse>();
        }

        /// <summary>
        /// Uses its assignmentConnectionsList parameter, which hides the field of the same name.
        /// </summary>
        public HttpResponseMessage ApprovePackage(string appId, List<IntuneAssignmentsModel> assignmentConnectionsList)
        {
            Logging.Logger.Info("Started approving application to Intune server.");
            return AsyncExecutor.RunSync(() => client.ApproveLobApplicationAsync(appId, assignmentConnectionsList));
        }

        /// <summary>
        /// Log sink for both the auth client and the Graph client's message context.
        /// </summary>
        private void WriteLog(string message)
        {
            Logging.Logger.Info(message);
        }
    }
}
