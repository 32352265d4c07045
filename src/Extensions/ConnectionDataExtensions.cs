/*
 * Turns stored connection JSON into IntuneDeploymentData by copying the client, secret, tenant and
 * category values, and reads one property from action JSON through a dynamic JObject.
 */
namespace IntunePlugin.Extensions
{
    using Authentication;
    using Welrotec.PatchPublisher.Core.Model.Intune;
    using Welrotec.PatchPublisher.Plugin.Core.DistributionSystem;
    using Welrotec.PatchPublisher.Plugin.Core.DistributionSystem.Intune;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;
    using static ExceptionExtensions;

    public static class ConnectionDataExtensions
    {
        public static IntuneDeploymentData ToIntuneDeploymentData(this IDistributionSystemData data)
        {
            var distributionSystem = JsonConvert.DeserializeObject<IntuneDistributionSystem>(data.Data);
            // JSON text "null" deserializes to null; this turns it into an ArgumentNullException
            // that carries the given text as its parameter name.
            distributionSystem.ThrowIfNull("Unable to cast object.");
            return new IntuneDeploymentData
            {
                ClientId = distributionSystem.ClientId,
                ClientSecret = distributionSystem.ClientSecret,
                TenantId = distributionSystem.TenantId,
                AppCategory = distributionSystem.AppCategory
            };
        }

        public static string GetVendorPatchModuleId(this IntuneActionData actionData)
        {
            // JObject.Parse throws unless the data is a JSON object; a missing VendorPatchModuleId
            // property yields null.
            dynamic json = JObject.Parse(actionData.Data);
            return json.VendorPatchModuleId;
        }
    }
}
