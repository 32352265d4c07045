/*
 * Publishes MSI apps to Intune through Microsoft Graph. CreateAsync turns the plugin's app into a
 * new WindowsMobileMSI. It then hands that app to LobApplicationPublishClient together with the
 * source file, a generated content manifest and the CreateNewAppWithContentId factory. UpdateAsync
 * builds a merged patch and passes it to the same client. Both methods catch every exception, log
 * its message and return an error response instead of throwing.
 */
namespace IntunePlugin.Lob.Msi
{
    using System;
    using System.Text;
    using System.Threading.Tasks;
    using Extensions;
    using Microsoft.Graph;

    public class MsiLobApplicationPublisher : LobApplicationPublisherBase
    {
        public MsiLobApplicationPublisher(IGraphServiceClient client, MessageContext messageContext) : base(client, messageContext)
        {
        }

        public override async Task<Response> CreateAsync(ASIntuneMobileApp application)
        {
            WindowsMobileMSI msi = null;
            try
            {
                var msiApplication = application.Cast<ASIntuneMsiMobileApp>();

                // ToCreate can throw FileNotFoundException here; msi is still null at that point,
                // so the catch passes null to RollbackApplication.
                var createdApp = await CreateNewAppAsync(msiApplication.ToCreate(), application);
                msi = createdApp.Cast<WindowsMobileMSI>();
                var client = new LobApplicationPublishClient(Client, MessageContext);
                
                // The context gives the client the file to upload, the manifest bytes, and a
                // callback that builds the object recording the committed content version.
                await client.CreateApplication(msi, new LobCreateAppContext
                {   SourceFile = msiApplication.SourceFile,
                    AppContentManifest = CreateAppContentManifest(msiApplication.ProductCode),                    
                    CreateAppFunc = CreateNewAppWithContentId
                });

                Log("Publish completed.");
                return msi.ToCreateResponse();
            }
            catch (Exception ex)
            {
                Log(ex.Message);
                await RollbackApplication(msi);
                return ex.ToErrorResponse<PublishAppResponse>();
            }
        }

        public override async Task<Response> UpdateAsync(ASIntuneMobileApp application, MobileApp existingApplication)
        {
            try
            {
                var existingMsiApp = existingApplication.Cast<WindowsMobileMSI>();
                var updatedApp = application.Cast<ASIntuneMsiMobileApp>().ToUpdate(existingMsiApp);

                var client = new LobApplicationPublishClient(Client, MessageContext);
                await client.UpdateApplicationAsync(updatedApp, application);
                // The response is built from existingMsiApp, the app as it was passed in, not from
                // updatedApp.
                return existingMsiApp.ToCreateResponse();
            }
            catch (Exception ex)
            {
                Log(ex.Message);
                // ToRePublishError tags the error response with the existing application's Id.
                return ex.ToErrorResponse<PublishAppResponse>().ToRePublishError(existingApplication.Id);
            }
        }

        /// <summary>
        /// The returned WindowsMobileMSI has CommittedContentVersion as its only property set here.
        /// </summary>
        internal override MobileLobApp CreateNewAppWithContentId(string contentVersionId)
        {
            var msi = new WindowsMobileMSI();
            msi.CommittedContentVersion = contentVersionId;
            return msi;
        }

        protected override byte[] CreateAppContentManifest(string productCode)
        {
            // Every flag in the manifest is fixed: machine install only, no reboot, no services,
            // no system registry keys or folders. The only variable part is {0}, which receives
            // productCode as MsiUpgradeCode; braces inside the argument are copied literally, so
            // {AB-12} gives MsiUpgradeCode="{AB-12}".
            var manifestTemplate = "<MobileMsiData MsiExecutionContext=\"Any\" MsiRequiresReboot=\"false\" MsiUpgradeCode=\"{0}\" MsiIsMachineInstall=\"true\" MsiIsUserInstall=\"false\" MsiIncludesServices=\"false\" MsiContainsSystemRegistryKeys=\"false\" MsiContainsSystemFolders=\"false\"></MobileMsiData>";
            var content = string.Format(manifestTemplate, productCode);
            // ASCII encoding turns any character in the product code outside the range 0 to 127
            // into '?'.
            return Encoding.ASCII.GetBytes(content);
        }
    }
}
