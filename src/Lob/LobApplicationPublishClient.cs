/*
 * Uploads and publishes a packaged line-of-business app to Intune through Microsoft Graph, then
 * applies categories and group assignments. CreateApplication runs a fixed sequence: create a
 * content version, register a file entry, poll until Azure storage is ready, upload, commit, poll
 * until the commit finishes, link categories, point the app at the new content version, add
 * assignments and delete the extracted package. Several steps run through
 * ExecuteWithTokenRefreshAsync, which on an expired-token error swaps _client for one built with a
 * fresh token and retries once; the swap needs the IntuneDeploymentData passed to the constructor.
 * AssignMobileAppAsync is a separate path that sends all assignments in one request and reports
 * failures as a response instead of throwing.
 */
using IntunePlugin.Authentication;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using IntunePlugin.GraphApi;
using Microsoft.Graph;
using IntunePlugin.Extensions;
using Newtonsoft.Json;
using Welrotec.PatchPublisher.Logging;
using Welrotec.PatchPublisher.Core.Model.Intune;
using IntuneWinPublish.AzureStorage;

namespace IntunePlugin.Lob
{
    public class LobApplicationPublishClient
    {
        /// <summary>
        /// Not readonly because RefreshGraphClientAsync replaces it, and every later call that
        /// reads this field uses the refreshed client.
        /// </summary>
        private IGraphServiceClient _client;
        private readonly MessageContext _messageContext;
        /// <summary>
        /// Optional; without it a token refresh throws InvalidOperationException instead of
        /// retrying.
        /// </summary>
        private readonly IntuneDeploymentData _deploymentData;
        /// <summary>
        /// Holds the last response from AssignMobileAppAsync; it is only written and read there.
        /// </summary>
        private HttpResponseMessage response;

        public LobApplicationPublishClient(IGraphServiceClient client, MessageContext messageContext, IntuneDeploymentData deploymentData = null)
        {
            _client = client;
            _messageContext = messageContext;
            _deploymentData = deploymentData;
        }

        private async Task RefreshGraphClientAsync()
        {
            if (_deploymentData == null)
            {
                throw new InvalidOperationException("Cannot refresh Graph API token: IntuneDeploymentData was not provided.");
            }

            Log("Graph API token expired. Acquiring a fresh access token...");
            var context = new GraphApiAuthContext(_deploymentData);
            // The auth client's log output goes to this class's message context.
            var authClient = new GraphApiAuthClient(text => Log(text));
            var response = await authClient.GetAccessTokenAsync(context);
            var authResult = (AuthResponse)response;
            // An unsuccessful result or an empty token ends the refresh with an exception, which
            // then escapes the retry wrapper.
            if (!authResult.Success || string.IsNullOrEmpty(authResult.AuthToken))
            {
                throw new Exception("Failed to refresh Graph API token: " + authResult.ErrorMessage);
            }

            // The new client attaches the captured token as a bearer header to each request it
            // sends; it holds that one token, so a later expiry needs another call to this method.
            _client = new GraphServiceClient(Constants.BaseUri, new DelegateAuthenticationProvider(
                async (req) =>
                {
                    req.Headers.Authorization = new AuthenticationHeaderValue("bearer", authResult.AuthToken);
                    await Task.FromResult(0);
                }));
            Log("Graph API token refreshed successfully.");
        }

        /// <summary>
        /// Treats a failure as an expired token when it is a ServiceException with HTTP 401, or one
        /// whose error code contains InvalidAuthenticationToken, TokenExpired or Unauthorized in
        /// any case, or when the message contains one of three known phrases.
        /// </summary>
        private static bool IsTokenExpiredException(Exception ex)
        {
            if (ex is ServiceException serviceException)
            {
                if (serviceException.StatusCode == HttpStatusCode.Unauthorized)
                {
                    return true;
                }

                var code = serviceException.Error?.Code;
                if (code != null &&
                    (code.IndexOf("InvalidAuthenticationToken", StringComparison.OrdinalIgnoreCase) >= 0 ||
                     code.IndexOf("TokenExpired", StringComparison.OrdinalIgnoreCase) >= 0 ||
                     code.IndexOf("Unauthorized", StringComparison.OrdinalIgnoreCase) >= 0))
                {
                    return true;
                }
            }

            // Fall back to message inspection.
            var message = ex.Message ?? string.Empty;
            // Any exception type reaches this check, so a non-Graph exception whose message says
            // "token is expired" still counts as expired.
            return message.IndexOf("InvalidAuthenticationToken", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   message.IndexOf("token is expired", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   message.IndexOf("Lifetime validation failed", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Runs action and, only when it fails with an expired-token error, refreshes the client
        /// and runs it once more. Other errors, and any failure of the refresh or the second run,
        /// propagate unchanged. Actions must read _client when they run rather than capture it
        /// beforehand, or the retry would reuse the old client.
        /// </summary>
        private async Task ExecuteWithTokenRefreshAsync(Func<Task> action)
        {
            try
            {
                await action();
            }
            catch (Exception ex) when (IsTokenExpiredException(ex))
            {
                await RefreshGraphClientAsync();
                await action();
            }
        }

        public async Task CreateApplication(MobileLobApp application, List<IntuneAssignmentsModel> assignmentConnectionsList, LobCreateAppContext createAppContext)
        {
            // URIs for every later step come from this builder, made once from the app and the
            // client's device-app-management builder. Only the commit, category, content-version
            // update and assignment steps are wrapped for token refresh; the earlier requests, the
            // upload and the polling waits are not.
            var uriBuilder = new GraphApiUriBuilder(application, _client.DeviceAppManagement);

            //create content version
            var contentVersion = await this.CreateContentVersionAsync(uriBuilder.BuildContentVersionUri());

            Log(LogConstants.PrepareFilePublish);
            //Get Mobile App Content File and File Entry
            var mobileAppContentFileContext = AppContentFileCreator.GetMobileAppContentFile(application, createAppContext.IntuneWinPackageInfo);

            //Create App File Entry
            var fileEntry = await CreateFileEntryAsync(mobileAppContentFileContext.MobileAppContentFile, uriBuilder.BuildFilesUri(contentVersion.Id));

            //retrieve file entry state, check the upload state
            var createdFileEntryUri = uriBuilder.BuildFileUri(contentVersion.Id, fileEntry.Id);
            // Waits until Graph has issued the Azure storage URI for the new file entry, since the
            // upload below needs currentAppContentFile.AzureStorageUri.
            var currentAppContentFile = await this.WaitForFileProcessingAsync(createdFileEntryUri,
                               MobileAppContentFileUploadState.AzureStorageUriRequestSuccess, MobileAppContentFileUploadState.AzureStorageUriRequestPending);

            //renew upload
            var renewUploadUri = uriBuilder.BuildFileRenewUploadUri(contentVersion.Id, fileEntry.Id);

            //upload .intunewin file
            await this.UploadFileToAzureStorageAsync(currentAppContentFile.AzureStorageUri, createAppContext.IntuneWinPackageInfo.IntuneWinFilePath, async () =>
            {
                // Callback given to the uploader for a fresh storage URI: it asks Graph to renew
                // the upload, polls the same file entry for the renewal states and hands back the
                // new URI.
                await _client.PostStringAsync<Entity>(renewUploadUri, string.Empty);
                var renewedFile = await this.WaitForFileProcessingAsync(createdFileEntryUri,
                               MobileAppContentFileUploadState.AzureStorageUriRenewalSuccess, MobileAppContentFileUploadState.AzureStorageUriRenewalPending);
                return renewedFile.AzureStorageUri;
            });

            //commit upload
            await ExecuteWithTokenRefreshAsync(async () => await this.CommitAppContentFileAsync(uriBuilder.BuildFileCommitUri(contentVersion.Id, fileEntry.Id), createAppContext.IntuneWinPackageInfo.FileEncryptionInfoJson));

            //retrieve file entry state, wait for the commit to complete
            await this.WaitForFileProcessingAsync(createdFileEntryUri, MobileAppContentFileUploadState.CommitFileSuccess, MobileAppContentFileUploadState.CommitFilePending);

            //add category
            await ExecuteWithTokenRefreshAsync(async () => await AddCategoriesToAppAsync(application, uriBuilder, createAppContext.AppCategory));
            //update Content version
            await ExecuteWithTokenRefreshAsync(async () => await this.UpdateContentVersionAsync(application, createAppContext.CreateAppFunc, contentVersion.Id));

            //assign application groups
            await this.AddAssignmentGroupsAsync(application, createAppContext, assignmentConnectionsList);

            //cleanup
            await PostPublishCleanup(createAppContext);
        }

        /// <summary>
        /// Posts one assignment per non-null entry, each in its own request wrapped for token
        /// refresh; null entries are skipped, and a failure stops the loop with the earlier
        /// assignments already added.
        /// </summary>
        private async Task AddAssignmentGroupsAsync(MobileLobApp application, LobCreateAppContext createAppContext, List<IntuneAssignmentsModel> assignmentConnectionsList)
        {
            foreach (var assignmentConnection in assignmentConnectionsList)
            {
                if (assignmentConnection != null)
                {
                    // Intent is cast straight from the model's integer, and the target comes from
                    // GetAssignmentTarget.
                    var mobileAppAssignment = new MobileAppAssignment()
                    {
                        Intent = (InstallIntent)assignmentConnection.Intent,
                        Target = GetAssignmentTarget(assignmentConnection.GroupCategory, assignmentConnection.GroupId, assignmentConnection.GroupIncludeExclude),
                        Settings = null
                    };
                    await ExecuteWithTokenRefreshAsync(async () => await AddMobileAppAssignmentAsync(application.Id, mobileAppAssignment));
                }
            }
        }

        /// <summary>
        /// Unlike CreateApplication, sends all assignments in one POST to the app's assign action,
        /// and turns failures into an HttpResponseMessage rather than throwing.
        /// </summary>
        public async Task<HttpResponseMessage> AssignMobileAppAsync(string packageId, List<IntuneAssignmentsModel> assignmentConnectionsList, string accessToken)
        {
            if (_client == null)
            {
                // Without a client there is no HTTP provider to send through, so a 500 response is
                // returned.
                return new HttpResponseMessage(HttpStatusCode.InternalServerError)
                {
                    Content = new StringContent("Error: Client is not initialized.")
                };
            }

            var updatedMobileAppAssignment = new List<MobileAppAssignment>();

            foreach (var item in assignmentConnectionsList)
            {
                var mobileAppAssignment = new MobileAppAssignment()
                {
                    Intent = (InstallIntent)item.Intent,
                    Target = GetAssignmentTarget(item.GroupCategory, item.GroupId, item.GroupIncludeExclude),
                    Settings = null
                };

                updatedMobileAppAssignment.Add(mobileAppAssignment);
            }

            // Built by hand from Constants.BaseUri, so packageId goes into the path as given.
            var requestUrl = $"{Constants.BaseUri}/deviceAppManagement/mobileApps/{packageId}/assign";

            var requestBody = new
            {
                mobileAppAssignments = updatedMobileAppAssignment
            };

            // Newtonsoft serializes the Graph assignment objects under the mobileAppAssignments
            // property.
            var jsonContent = new StringContent(JsonConvert.SerializeObject(requestBody), null, "application/json");

            var request = new HttpRequestMessage(HttpMethod.Post, requestUrl)
            {
                Content = jsonContent
            };

            // The bearer header is taken from the accessToken parameter.
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);

            try
            {
                response = await _client.HttpProvider.SendAsync(request);

                if (!response.IsSuccessStatusCode)
                {
                    var responseString = await response.Content.ReadAsStringAsync();
                    Logging.Logger.Error($"Package approval failed with status: {response.StatusCode}");

                    // A failed response is replaced by a new one with the same status whose body
                    // joins the status and the original body text, e.g. 400 followed by the Graph
                    // error JSON.
                    response = new HttpResponseMessage(response.StatusCode)
                    {
                        Content = new StringContent($"Package approval failed with status {response.StatusCode}: {responseString}")
                    };
                }
                else
                {
                    Logging.Logger.Info($"Package approval successful with status: {response.StatusCode}");
                }

                return response;
            }
            catch (HttpRequestException httpEx)
            {
                var error = httpEx.Message;
                Logging.Logger.Error($"HTTP Request Exception: {error}");

                // A transport error whose message mentions ResourceNotFound maps to 404; any other
                // maps to 500.
                if (error.Contains("ResourceNotFound"))
                {
                    return new HttpResponseMessage(HttpStatusCode.NotFound)
                    {
                        Content = new StringContent($"Package with ID '{packageId}' not found.")
                    };
                }
                else
                {
                    return new HttpResponseMessage(HttpStatusCode.InternalServerError)
                    {
                        Content = new StringContent($"An HTTP error occurred: {error}")
                    };
                }
            }
            catch (ServiceException ex)
            {
                Logging.Logger.Error($"Graph API Exception: {ex.Message}");

                // Graph error code ResourceNotFound maps to 404 with Graph's message; every other
                // service error maps to 500.
                if (ex.Error != null && ex.Error.Code == "ResourceNotFound")
                {
                    return new HttpResponseMessage(HttpStatusCode.NotFound)
                    {
                        Content = new StringContent($"Package with ID '{packageId}' not found: {ex.Error.Message}")
                    };
                }

                return new HttpResponseMessage(HttpStatusCode.InternalServerError)
                {
                    Content = new StringContent($"Graph API Error: {ex.Message}")
                };
            }
            catch (Exception ex)
            {
                Logging.Logger.Error($"An error occurred: {ex.Message}");
                return new HttpResponseMessage(HttpStatusCode.InternalServerError)
                {
                    Content = new StringContent($"An error occurred: {ex.Message}")
                };
            }
        }


        /// <summary>
        /// Group category 1 targets all licensed users and 2 all devices, both ignoring groupId and
        /// includeExclude; any other value targets the single group groupId. E.g. (3, "g", 1) gives
        /// an include target for group g.
        /// </summary>
        public DeviceAndAppManagementAssignmentTarget GetAssignmentTarget(int groupCategory, string groupId, int includeExclude)
        {
            switch (groupCategory)
            {
                case 1:
                    {
                        return new AllLicensedUsersAssignmentTarget();
                    }

                case 2:
                    {
                        return new AllDevicesAssignmentTarget();
                    }

                default:
                    {
                        return GetGroupAssignmentTarget(groupId, includeExclude);
                    }
            }
        }

        private static DeviceAndAppManagementAssignmentTarget GetGroupAssignmentTarget(string groupId, int includeExclude)
        {
            // Only 1 means include; 0, 2 or any other value makes an exclusion target.
            if (includeExclude == 1)
            {
                return new GroupAssignmentTarget()
                {
                    GroupId = groupId
                };
            }
            else
            {
                // The OData type is set explicitly so the serialized target is sent as an
                // exclusion group target.
                return new ExclusionGroupAssignmentTarget()
                {
                    GroupId = groupId,
                    ODataType = "microsoft.graph.exclusionGroupAssignmentTarget"
                };
            }
        }

        /// <summary>
        /// A null or empty category name skips categories entirely. Otherwise the category is
        /// created when no existing name matches ignoring case, then linked to the app; the
        /// existence check and the link each fetch the full category list again.
        /// </summary>
        private async Task AddCategoriesToAppAsync(MobileLobApp application, GraphApiUriBuilder uriBuilder, string appCategory)
        {
            if (string.IsNullOrEmpty(appCategory))
            {
                return;
            }

            // Made per call from the current _client, so a retry after a token refresh uses the
            // new client.
            var appCategoryPublishClient = new AppCategoryPublishClient(_client, _messageContext);

            if (!appCategoryPublishClient.IsAppCategoryExists(appCategory))
            {
                await appCategoryPublishClient.AddCategoryAsync(appCategory);
            }

            await appCategoryPublishClient.AddApplicationCategoryAsync(uriBuilder, application.Id, appCategory);
        }

        private async Task PostPublishCleanup(LobCreateAppContext createAppContext)
        {
            Log(LogConstants.PostPublishCleanup);
            // With no context or package info, extractedPath is null and Directory.Exists returns
            // false, so nothing is deleted.
            var extractedPath = createAppContext?.IntuneWinPackageInfo?.IntuneWinExtractedPath;
            if (Directory.Exists(extractedPath))
            {
                // Deletes recursively, removing everything extracted from the package.
                Directory.Delete(extractedPath, true);
            }
            // Every publish ends with a fixed 10-second wait after the cleanup.
            await Task.Delay(TimeSpan.FromSeconds(10));
        }

        private async Task UpdateContentVersionAsync(Entity createdApp, CreateAppCallBack createAppFunc, string contentVersionId)
        {
            Log(LogConstants.UpdateContentVersion);
            // createAppFunc receives the content version id and builds the app object that is sent
            // as the update to the app.
            await _client.DeviceAppManagement.MobileApps[createdApp.Id].Request().UpdateAsync(createAppFunc(contentVersionId));
        }

        private async Task AddMobileAppAssignmentAsync(string appId, MobileAppAssignment mobileAppAssignment)
        {
            await _client.DeviceAppManagement.MobileApps[appId].Assignments.Request().AddAsync(mobileAppAssignment);
        }

        private async Task UploadFileToAzureStorageAsync(string azureStorageUri, string tempFile, Func<Task<string>> renewSasUri = null)
        {
            Log(LogConstants.UploadFileAzure);
            // Passes renewSasUri through unchanged; CreateApplication supplies one that fetches a
            // renewed URI.
            await AzureStorageClient.UploadFileToAzureStorageAsync(azureStorageUri, tempFile, renewSasUri);
        }

        private async Task CommitAppContentFileAsync(string fileCommitUri, string fileEncryptionJsonString)
        {
            Log(LogConstants.CommitFileAzure);
            // The body is the package's encryption info JSON, posted as given.
            await _client.PostJsonAsync<Entity>(fileCommitUri, fileEncryptionJsonString);
        }

        private async Task<Entity> CreateFileEntryAsync(MobileAppContentFile contentFile, string filesUri)
        {
            Log(LogConstants.CreateNewFileEntry);
            return await _client.PostByteAsync<Entity>(filesUri, contentFile);
        }

        private async Task<Entity> CreateContentVersionAsync(string contentVersionUri)
        {
            Log(LogConstants.CreateNewContentVer);
            return await _client.PostStringAsync<Entity>(contentVersionUri, string.Empty);
        }

        /// <summary>
        /// Polls the file entry every 5 seconds until it reaches successState, allowing up to 120
        /// pending polls (about 10 minutes of waiting). Any state other than success or pending
        /// throws at once with that state.
        /// </summary>
        private async Task<MobileAppContentFile> WaitForFileProcessingAsync(string fileUri, MobileAppContentFileUploadState successState = MobileAppContentFileUploadState.AzureStorageUriRequestSuccess,
                                                                                         MobileAppContentFileUploadState pendingState = MobileAppContentFileUploadState.AzureStorageUriRequestPending)
        {
            MobileAppContentFile file = null;
            int attempts = 120;
            int waitTimeInSeconds = 5;

            Log(LogConstants.WaitForFileEntry);

            while (attempts > 0)
            {
                file = await _client.GetAsync<MobileAppContentFile>(fileUri);
                // Success breaks before the counter drops, so attempts reaches 0 only after 120
                // pending polls; e.g. success on the 50th poll leaves 71.
                if (file.UploadState == successState)
                {
                    break;
                }
                else if (file.UploadState == pendingState)
                {
                    await Task.Delay(TimeSpan.FromSeconds(waitTimeInSeconds));
                    attempts--;
                }
                else
                {
                    throw new Exception(string.Format(ErrorConstants.FileUploadStatusNot, file.UploadState));
                }
            }
            // Running out of attempts clears file, so ThrowIfNull below gets null together with
            // the FileReqNotComplete message instead of a still-pending entry.
            if (attempts == 0)
            {
                file = null;
            }
            file.ThrowIfNull(ErrorConstants.FileReqNotComplete);
            return file;
        }

        protected void Log(string text)
        {
            _messageContext.PostMessage(text);
        }
    }
}
