/*
 * Publishes .intunewin packages to Intune through Microsoft Graph. CreateAsync extracts the
 * package into a temporary folder, builds the Win32LobApp from it and creates the app record, then
 * hands content publishing to LobApplicationPublishClient. On any failure it logs the message,
 * rolls back and returns an error response. UpdateAsync patches an existing app without extracting
 * the package.
 */
using AdminStudio.Utilities;
using IntunePlugin.Lob.Intunewin.Extractor;
using Microsoft.Graph;
using System;
using System.Threading.Tasks;
using PluginInfo;
using IntunePlugin.Extensions;

namespace IntunePlugin.Lob.Intunewin
{
    public class IntunewinApplicationPublisher : LobApplicationPublisherBase
    {
        public IntunewinApplicationPublisher(IGraphServiceClient client, MessageContext messageContext) : base(client, messageContext)
        {

        }
        
        public override async Task<Response> CreateAsync(ASIntuneMobileApp application)
        {
            Win32LobApp win32LobApp = null;
            IntuneWinPackage info = null;
            try
            {
                //cast the asintune app to ASIntuneWin32MobileApp
                var asIntuneWin32App = application.Cast<ASIntuneWin32MobileApp>();

                //extracts the intunewin file into a temp folder
                
                using (ASTempDirectory tempFolderInfo = new ASTempDirectory())
                {
                    // The surrounding using block disposes the temporary folder once publishing
                    // finishes or throws, so the extracted files exist only during this block.
                    IntuneWinExtractor IntuneWinExtractor = new IntuneWinExtractor();
                    // info supplies the setup file path to ToCreate and is passed again to the
                    // publish client, so it must be read before both steps.
                    info = IntuneWinExtractor.GetIntunePackageInfo(application.SourceFile, tempFolderInfo);

                    //create the base application
                    var mobileApp = await CreateNewAppAsync(asIntuneWin32App.ToCreate(info, MessageContext), application);

                    //publish application step by step
                    win32LobApp = mobileApp.Cast<Win32LobApp>();
                    LobApplicationPublishClient publisher = new LobApplicationPublishClient(Client, MessageContext);
                    await publisher.CreateApplication(win32LobApp,
                        new LobCreateAppContext()
                        {
                            AppContentManifest = null,
                            IntuneWinPackageInfo = info,
                            SourceFile = application.SourceFile,
                            CreateAppFunc = CreateNewAppWithContentId
                        });
                }
            }
            catch (Exception ex)
            {
                Log(ex.Message);
                // win32LobApp is still null if the failure happened before the app was created,
                // and it is passed to RollbackApplication either way.
                await RollbackApplication(win32LobApp);
                return ex.ToErrorResponse<PublishAppResponse>();
            }

            Log("Publish completed.");
            return win32LobApp.ToCreateResponse();
        }


        public override async Task<Response> UpdateAsync (ASIntuneMobileApp application, MobileApp existingApplication)
        {
            try
            {
                var existingWin32LobApp = existingApplication.Cast<Win32LobApp>();
                var updatedWin32LobApp = application.Cast<ASIntuneWin32MobileApp>().ToUpdate(existingWin32LobApp);
                LobApplicationPublishClient publisher = new LobApplicationPublishClient(Client, MessageContext);
                // This warning is logged before every update, whatever the rules contain.
                Log("Warning: Any changes made to detection rules and additional requirements will not be published to Intune.");
                await publisher.UpdateApplicationAsync(updatedWin32LobApp, application);

                // The success response is built from the app as fetched, not from the patched
                // object.
                return existingWin32LobApp.ToCreateResponse();
            }
            catch(Exception ex)
            {
                Log(ex.Message);
                // ToRePublishError attaches the existing app's Id to the error response.
                return ex.ToErrorResponse<PublishAppResponse>().ToRePublishError(existingApplication.Id);
            }
        }

        /// <summary>
        /// Passed as CreateAppFunc; builds a bare Win32LobApp carrying only the committed content
        /// version id.
        /// </summary>
        internal override MobileLobApp CreateNewAppWithContentId(string contentVersionId)
        {
            return new Win32LobApp()
            {
                CommittedContentVersion = contentVersionId
            };
        }

        /// <summary>
        /// Win32 packages use no content manifest, matching the null AppContentManifest set in
        /// CreateAsync.
        /// </summary>
        protected override byte[] CreateAppContentManifest(string productCode) => null;
    }
}
