/*
 * Publishes a Win32 application in one pass. The source folder is packed into a .intunewin inside
 * a fresh temporary folder, and the package is read back for its metadata. The app is then posted
 * to Graph, and the created app, the package info and the assignments are handed to
 * LobApplicationPublishClient. Any failure is logged, a created app is deleted again and an error
 * response is returned; the temporary folder is removed either way.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using IntunePlugin.Authentication;
using IntunePlugin.Extensions;
using IntunePlugin.Lob.Intunewin.Extractor;
using IntuneWinConverter;
using Microsoft.Graph;
using Welrotec.PatchPublisher.Core.Model.Intune;
using Welrotec.PatchPublisher.Core.Model.SPS;

namespace IntunePlugin.Lob.Win32
{
    /// <summary>
    /// Publishes a Win32 application: packs its folder into a .intunewin, creates the app and publishes its content.
    /// </summary>
    public class Win32ApplicationPublisher : ILobApplicationPublisher
    {
        private readonly IGraphServiceClient _client;
        private readonly MessageContext _messageContext;

        public Win32ApplicationPublisher(IGraphServiceClient client, MessageContext messageContext)
        {
            _client = client;
            _messageContext = messageContext;
        }

        public async Task<Response> CreateAsync(IntuneMobileApp application, List<IntuneAssignmentsModel> assignmentConnectionsList,
            List<AdditionalPackage> additionalPackageList, string fileName, IntuneDeploymentData intuneDeploymentData)
        {
            // Stays null until Graph returns the created app, so a failure while packing,
            // extracting or posting skips the rollback.
            Win32LobApp win32LobApp = null;
            // A random name under the temp path keeps concurrent publishes from sharing package or
            // extract files.
            var tempFolder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            try
            {
                var intuneWin32App = application.Cast<IntuneWin32MobileApp>();
                var sourceFolder = intuneWin32App.RootSourceFolder ?? Path.GetDirectoryName(intuneWin32App.SourceFile);
                // The extract folder lives inside tempFolder, so the finally block removes it
                // along with the package.
                var extractFolder = Directory.CreateDirectory(Path.Combine(tempFolder, Constants.ExtractDirectory)).FullName;
                var intuneWinFile = IntuneWinPacker.CreatePackage(sourceFolder, fileName, tempFolder);
                var info = new IntuneWinExtractor().GetIntunePackageInfo(intuneWinFile, extractFolder);

                Log(LogConstants.CreateNewApp);
                win32LobApp = await _client.DeviceAppManagement.MobileApps.Request().AddAsync(intuneWin32App.ToCreate(info));

                var publisher = new LobApplicationPublishClient(_client, _messageContext, intuneDeploymentData);
                // CreateAppFunc turns a content version id into a Win32LobApp that sets only
                // CommittedContentVersion.
                await publisher.CreateApplication(win32LobApp, assignmentConnectionsList, new LobCreateAppContext
                {
                    IntuneWinPackageInfo = info,
                    AppCategory = intuneWin32App.Category,
                    CreateAppFunc = contentVersionId => new Win32LobApp { CommittedContentVersion = contentVersionId }
                });
            }
            catch (Exception ex)
            {
                // The rollback runs before the error response is built, and the finally block
                // still deletes the temporary folder once the return value has been chosen.
                Log(ex.Message);
                await RollbackApplicationAsync(win32LobApp);
                return ex.ToErrorResponse<PublishAppResponse>();
            }
            finally
            {
                if (Directory.Exists(tempFolder))
                {
                    Directory.Delete(tempFolder, true);
                }
            }

            Log(LogConstants.PublishCompleted);
            return win32LobApp.ToCreateResponse();
        }

        private async Task RollbackApplicationAsync(Win32LobApp win32LobApp)
        {
            // Without an id there is nothing in Intune to remove.
            if (win32LobApp?.Id == null)
            {
                return;
            }

            Log(LogConstants.RollbackApplication);
            await _client.DeviceAppManagement.MobileApps[win32LobApp.Id].Request().DeleteAsync();
        }

        private void Log(string text)
        {
            _messageContext.PostMessage(text);
        }
    }
}
