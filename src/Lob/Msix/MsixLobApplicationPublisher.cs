/*
 * Publishes MSIX apps to Intune as WindowsUniversalAppX through Microsoft Graph. It follows the
 * same create, publish and rollback flow as the Win32 publisher, but without package extraction.
 * The content manifest is the created app's file name as bytes, and updates patch the fetched app
 * through the shared publish client.
 */
using AdminStudio.Utilities;
using IntunePlugin.Extensions;
using Microsoft.Graph;
using System;
using System.Text;
using System.Threading.Tasks;
using TransactionMessageType = PluginInfo.TransactionMessageType;

namespace IntunePlugin.Lob.Msix
{
    public class MsixLobApplicationPublisher : LobApplicationPublisherBase
    {
        public MsixLobApplicationPublisher(IGraphServiceClient client, MessageContext messageContext) : base(client, messageContext)
        {

        }

        public override async Task<Response> CreateAsync(ASIntuneMobileApp application)
        {
            WindowsUniversalAppX publishedMsiApp = null;
            try
            {
                var asIntuneMsiApp = application.Cast<ASIntuneMsixMobileApp>();

                //create base application information
                var mobileApp = await CreateNewAppAsync(asIntuneMsiApp.ToCreate(), application);

                //publish application step by step
                publishedMsiApp = mobileApp.Cast<WindowsUniversalAppX>();
                LobApplicationPublishClient publisher = new LobApplicationPublishClient(Client, MessageContext);
                // The manifest uses FileName from the app returned by CreateNewAppAsync, so it can
                // only be built after that call.
                await publisher.CreateApplication(publishedMsiApp, new LobCreateAppContext()
                {
                    SourceFile = asIntuneMsiApp.SourceFile,
                    AppContentManifest = CreateAppContentManifest(publishedMsiApp.FileName),
                    CreateAppFunc = CreateNewAppWithContentId
                });
            }
            catch (Exception ex)
            {
                // Create failures log the full exception text including the stack trace, while
                // UpdateAsync logs only the message.
                Log(ex.ToString());
                // publishedMsiApp stays null if creation itself failed, and RollbackApplication is
                // called with it regardless.
                await RollbackApplication(publishedMsiApp);
                return ex.ToErrorResponse<PublishAppResponse>();
            }

            Log("Publish completed.");
            return publishedMsiApp.ToCreateResponse();
        }

        public override async Task<Response> UpdateAsync(ASIntuneMobileApp application, MobileApp existingApplication)
        {
            try
            {
                var existingMsiApp = existingApplication.Cast<WindowsUniversalAppX>();
                var updatedmsiApp = application.Cast<ASIntuneMsixMobileApp>().ToUpdate(existingMsiApp);

                LobApplicationPublishClient publisher = new LobApplicationPublishClient(Client, MessageContext);
                await publisher.UpdateApplicationAsync(updatedmsiApp, application);

                // As with Win32 updates, the response is built from the fetched app rather than
                // the patched one.
                return existingMsiApp.ToCreateResponse();
            }
            catch (Exception ex)
            {
                Log(ex.Message);
                return ex.ToErrorResponse<PublishAppResponse>().ToRePublishError(existingApplication.Id);
            }
        }

        internal override MobileLobApp CreateNewAppWithContentId(string contentVersionId)
        {
            return new WindowsUniversalAppX()
            {
                CommittedContentVersion = contentVersionId
            };
        }

        /// <summary>
        /// ASCII gives one byte per character, so "App.msix" becomes 8 bytes; a null fileName makes
        /// GetBytes throw ArgumentNullException.
        /// </summary>
        protected override byte[] CreateAppContentManifest(string fileName) => Encoding.ASCII.GetBytes(fileName);
    }
}
