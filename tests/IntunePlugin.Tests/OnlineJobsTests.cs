/*
 * Exercises the plug-in end to end over HTTP against the sign-in and Graph endpoints named in
 * stubs/IntuneService/settings.json. It checks publishing, rollback after a failed assignment,
 * token expiry between assignments, approval, connection tests and deletion, mostly by reading the
 * service's JSON back with a fresh token. A class fixture publishes one app that the publish and
 * approve tests share. Names and categories carry a new Guid, so apps left from earlier runs never
 * match.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using IntunePlugin.Authentication;
using IntunePlugin.Converter;
using IntunePlugin.GraphApi;
using IntunePlugin.Lob;
using IntunePlugin.Lob.Win32;
using IntunePlugin.PublishClient;
using Microsoft.Graph;
using Newtonsoft.Json.Linq;
using Welrotec.PatchPublisher.Core.Model.Intune;
using Xunit;

namespace IntunePlugin.Tests
{
    /// <summary>
    /// The jobs that talk to sign-in, Intune and blob storage, against the stand-ins that stubs/setup.sh starts.
    /// </summary>
    public class OnlineJobsTests : IClassFixture<OnlineJobsTests.PublishedApp>
    {
        private readonly PublishedApp _published;

        public OnlineJobsTests(PublishedApp published)
        {
            _published = published;
        }

        /// <summary>
        /// xUnit builds this fixture once for the class and passes the same instance to each test,
        /// so the publish runs only once.
        /// </summary>
        public class PublishedApp
        {
            public PublishedApp()
            {
                var svm = SvmDataConverterTests.SvmJson();
                svm["package_name"] = "Published " + Guid.NewGuid();
                // Two assignments, expected back in this order as a required assignment to all
                // licensed users and an available exclusion-group assignment for group-1.
                svm["assignment_connections"] = JArray.FromObject(new[]
                {
                    new IntuneAssignmentsModel { Intent = 1, GroupCategory = 1, GroupIncludeExclude = 1 },
                    new IntuneAssignmentsModel { Intent = 0, GroupCategory = 0, GroupIncludeExclude = 0, GroupId = "group-1" }
                });
                Response = new IntunePublishClient(Settings()).PublishPackage(svm.ToString(), SvmDataConverterTests.SourceFile(), ".exe");
                // App stays null when publishing failed, so the first test reports the error
                // message through its Assert.True before touching App.
                App = Response.Success ? GetAsync("mobileApps/" + Response.AppId).GetAwaiter().GetResult() : null;
            }

            /// <summary>
            /// The app in the service right after publishing, before the approve test assigns it anew.
            /// </summary>
            public JObject App { get; }

            public PublishAppResponse Response { get; }
        }

        /// <summary>
        /// The stand-in's first client, or, with a wrong secret, its second one: MSAL's in-memory token cache answers
        /// for a client it already holds a token for whatever the secret, so refusals use a client never signed in.
        /// </summary>
        internal static IntuneDeploymentData Settings(bool wrongSecret = false)
        {
            // Walks up from the test binaries until the settings file appears; if it never does,
            // GetDirectoryName finally yields null and Path.Combine throws.
            var directory = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(directory, "stubs", "IntuneService", "settings.json")))
            {
                directory = Path.GetDirectoryName(directory);
            }

            var settings = JObject.Parse(File.ReadAllText(Path.Combine(directory, "stubs", "IntuneService", "settings.json")));
            // Each property of clients pairs a client id, as its name, with that client's secret
            // as its value.
            var client = ((JObject)settings["clients"]).Properties().ElementAt(wrongSecret ? 1 : 0);
            // A new Guid per call keeps the categories of different runs apart.
            return new IntuneDeploymentData
            {
                TenantId = (string)settings["tenantId"],
                ClientId = client.Name,
                ClientSecret = wrongSecret ? "wrong secret" : (string)client.Value,
                AppCategory = "Online Tests " + Guid.NewGuid()
            };
        }

        private static async Task<string> TokenAsync()
        {
            // Signs in with the first client through the plug-in's own auth client and discards
            // its progress messages.
            var response = await new GraphApiAuthClient(message => { }).GetAccessTokenAsync(new GraphApiAuthContext(Settings()));
            return ((AuthResponse)response).AuthToken;
        }

        private static async Task<JObject> GetAsync(string path)
        {
            // Reads raw JSON straight from the service rather than through Graph models, so
            // assertions see field names as the service returns them.
            using (var client = new HttpClient())
            {
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", await TokenAsync());
                return JObject.Parse(await client.GetStringAsync(Constants.BaseUri + "/deviceAppManagement/" + path));
            }
        }

        [Fact]
        public async Task PublishCreatesTheWholeAppAndAWrongSecretCreatesNone()
        {
            Assert.True(_published.Response.Success, _published.Response.ErrorMessage);
            var app = _published.App;
            // The app must come back with content version "1" committed, the setup path from the
            // package, a detection rule followed by a requirement rule, and exactly one category.
            Assert.Equal("1", (string)app["committedContentVersion"]);
            Assert.Equal("setup.exe", (string)app["setupFilePath"]);
            Assert.Equal(new[] { "detection", "requirement" }, app["rules"].Select(r => (string)r["ruleType"]));
            Assert.StartsWith("Online Tests ", (string)app["categories"].Single()["displayName"]);
            Assert.Equal(new[] { "required|#microsoft.graph.allLicensedUsersAssignmentTarget", "available|microsoft.graph.exclusionGroupAssignmentTarget" },
                app["assignments"].Select(a => a["intent"] + "|" + a["target"]["@odata.type"]));

            var svm = SvmDataConverterTests.SvmJson();
            svm["package_name"] = "Refused " + Guid.NewGuid();
            // With a wrong secret the whole publish must fail, and the check below confirms that
            // no app carries the refused name.
            var refused = new IntunePublishClient(Settings(wrongSecret: true)).PublishPackage(svm.ToString(), SvmDataConverterTests.SourceFile(), ".exe");

            Assert.False(refused.Success);
            Assert.Contains("InvalidAuthenticationToken", refused.ErrorMessage);
            Assert.DoesNotContain((await GetAsync("mobileApps"))["value"], a => (string)a["displayName"] == (string)svm["package_name"]);
        }

        [Fact]
        public async Task PublishThatFailsAfterCreatingTheAppRemovesIt()
        {
            var svm = SvmDataConverterTests.SvmJson();
            svm["package_name"] = "Rolled back " + Guid.NewGuid();
            // One assignment with GroupIncludeExclude 1 and no GroupId. Assignments are only used
            // after the app has been posted, so the failure comes once the app exists, and the app
            // must be gone afterwards through RollbackApplicationAsync.
            svm["assignment_connections"] = JArray.FromObject(new[] { new IntuneAssignmentsModel { GroupIncludeExclude = 1 } });

            var response = new IntunePublishClient(Settings()).PublishPackage(svm.ToString(), SvmDataConverterTests.SourceFile(), ".exe");

            Assert.False(response.Success);
            Assert.Contains("A group assignment target needs a groupId.", response.ErrorMessage);
            Assert.DoesNotContain((await GetAsync("mobileApps"))["value"], a => (string)a["displayName"] == (string)svm["package_name"]);
        }

        [Fact]
        public async Task PublishWhoseTokenExpiresBetweenAssignmentsAddsEachAssignmentOnce()
        {
            // One real token is reused for every request; only the chosen request gets the bad
            // one.
            var token = await TokenAsync();
            var assignmentsPosted = 0;
            var graph = new GraphServiceClient(Constants.BaseUri, new DelegateAuthenticationProvider(request =>
            {
                // The provider runs for each request: the second request to a path ending in
                // /assignments carries "expired", so the first assignment is already in place when
                // the refusal comes.
                var expired = request.RequestUri.AbsolutePath.EndsWith("/assignments") && ++assignmentsPosted == 2;
                request.Headers.Authorization = new AuthenticationHeaderValue("bearer", expired ? "expired" : token);
                return Task.FromResult(0);
            }));
            var svm = SvmDataConverterTests.SvmJson();
            svm["package_name"] = "Token expired " + Guid.NewGuid();
            var builder = new IntuneJsonBuilder(svm.ToString());
            var assignments = new List<IntuneAssignmentsModel>
            {
                new IntuneAssignmentsModel { Intent = 1, GroupCategory = 1 },
                new IntuneAssignmentsModel { Intent = 0, GroupCategory = 2 }
            };

            // The publisher is built directly so the counting Graph client can be injected; no
            // additional packages are passed.
            var response = (PublishAppResponse)await new Win32ApplicationPublisher(graph, new MessageContext(message => { }))
                .CreateAsync(builder.GetIntuneJson(SvmDataConverterTests.SourceFile(), ".exe"), assignments, null, builder._svmData.ApplicationName, Settings());

            Assert.True(response.Success, response.ErrorMessage);
            // Exactly two assignments, neither missing nor doubled after the refused request.
            Assert.Equal(2, (await GetAsync("mobileApps/" + response.AppId))["assignments"].Count());
        }

        [Fact]
        public async Task ApproveAssignsAPublishedAppAndReportsAnUnknownOne()
        {
            var client = new IntunePublishClient(Settings());
            var assignments = new List<IntuneAssignmentsModel> { new IntuneAssignmentsModel { Intent = 2, GroupCategory = 2 } };

            // Approving with one Intent 2 assignment must leave a single uninstall assignment in
            // place of the two added at publish.
            Assert.Equal(HttpStatusCode.OK, client.ApprovePackage(_published.Response.AppId, assignments).StatusCode);
            var app = await GetAsync("mobileApps/" + _published.Response.AppId);
            Assert.Equal("uninstall", (string)app["assignments"].Single()["intent"]);

            // An id that was never published must come back as a 404 with ResourceNotFound in the
            // body, rather than as an exception.
            var unknown = client.ApprovePackage("00000000-0000-0000-0000-000000000000", assignments);
            Assert.Equal(HttpStatusCode.NotFound, unknown.StatusCode);
            Assert.Contains("ResourceNotFound", await unknown.Content.ReadAsStringAsync());

            // A Graph client whose every send is cancelled must turn into a 500 response instead
            // of an exception.
            var timedOut = await new LobApplicationPublishClient(new TimedOutGraphClient(), new MessageContext(message => { }))
                .AssignMobileAppAsync(_published.Response.AppId, assignments, "token");
            Assert.Equal(HttpStatusCode.InternalServerError, timedOut.StatusCode);
        }

        /// <summary>
        /// A Graph client whose requests time out, which HttpClient reports as a TaskCanceledException.
        /// </summary>
        private class TimedOutGraphClient : IGraphServiceClient, IHttpProvider
        {
            public IAuthenticationProvider AuthenticationProvider => null;

            /// <summary>
            /// Requests sent through HttpProvider reach SendAsync below.
            /// </summary>
            public IHttpProvider HttpProvider => this;

            public IDeviceAppManagementRequestBuilder DeviceAppManagement => null;

            public ISerializer Serializer => null;

            public Task<HttpResponseMessage> SendAsync(HttpRequestMessage request) => throw new TaskCanceledException();
        }

        [Fact]
        public async Task TestConnectionGivesATokenOrTheSignInRefusal()
        {
            var authClient = new GraphApiAuthClient(message => { });

            var connected = (AuthResponse)await authClient.TestConnection(new GraphApiAuthContext(Settings()));
            Assert.True(connected.Success);
            Assert.False(string.IsNullOrEmpty(connected.AuthToken));

            // The wrong-secret client must come back unsuccessful, with the sign-in error code
            // AADSTS7000215 in its message.
            var refused = (AuthResponse)await authClient.TestConnection(new GraphApiAuthContext(Settings(wrongSecret: true)));
            Assert.False(refused.Success);
            Assert.Contains("AADSTS7000215", refused.ErrorMessage);
        }

        [Fact]
        public async Task DeleteRemovesAnAppAndFailsForAnUnknownOne()
        {
            var token = await TokenAsync();
            // A Graph client carrying a fixed token, used only to create an app to delete.
            var graph = new GraphServiceClient(Constants.BaseUri, new DelegateAuthenticationProvider(request =>
            {
                request.Headers.Authorization = new AuthenticationHeaderValue("bearer", token);
                return Task.FromResult(0);
            }));
            var app = await graph.DeviceAppManagement.MobileApps.Request().AddAsync(new Win32LobApp { DisplayName = "To delete" });
            var client = new GraphApiClient(token, new MessageContext(message => { }));

            // The first delete must succeed; deleting the same id again must fail with
            // ResourceNotFound rather than throwing.
            Assert.True((await client.DeleteApplicationAsync(app.Id)).Success);
            var again = await client.DeleteApplicationAsync(app.Id);
            Assert.False(again.Success);
            Assert.Contains("ResourceNotFound", again.ErrorMessage);
        }
    }
}
