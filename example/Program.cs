// Example host: plays Patch Publisher's part (hands the settings over, publishes a package, approves it)
// so that the plug-in can be started the way its host starts it.
using System;
using System.IO;
using IntunePlugin.Extensions;
using IntunePlugin.PublishClient;
using Welrotec.PatchPublisher.Plugin.Core.DistributionSystem;

namespace IntunePluginExample
{
    /// <summary>
    /// Carries the settings file's raw JSON text as Data, the shape the plug-in's extension method
    /// converts.
    /// </summary>
    internal class DistributionSystemData : IDistributionSystemData
    {
        public string Data { get; set; }
    }

    internal static class Program
    {
        private static int Main(string[] args)
        {
            // Exactly three arguments are required. Any other count prints the usage and returns
            // 2, which keeps it apart from the 1 returned for publish or approval failure.
            if (args.Length != 3)
            {
                Console.Error.WriteLine("usage: mono IntunePluginExample.exe <settings.json> <svm.json> <installer file>");
                return 2;
            }

            // The settings text goes in unparsed, as the host would hand it over.
            // ToIntuneDeploymentData turns it into the client's deployment data.
            var deploymentData = new DistributionSystemData { Data = File.ReadAllText(args[0]) }.ToIntuneDeploymentData();
            var client = new IntunePublishClient(deploymentData);
            // The installer path is passed twice: as the file, and through GetExtension as its
            // type, so "setup.msi" gives ".msi".
            var response = client.PublishPackage(File.ReadAllText(args[1]), args[2], Path.GetExtension(args[2]));
            if (!response.Success)
            {
                Console.WriteLine("Publish failed: " + response.ErrorMessage);
                return 1;
            }

            Console.WriteLine("Published app " + response.AppId);
            // Approval runs only after a successful publish, using the new AppId and the client's
            // own assignmentConnectionsList.
            var approval = client.ApprovePackage(response.AppId, client.assignmentConnectionsList);
            Console.WriteLine("Approve: " + (int)approval.StatusCode + " " + approval.StatusCode);
            return approval.IsSuccessStatusCode ? 0 : 1;
        }
    }
}
