/*
 * Checks two conversions of host data and the pass-phrase encryption of secrets. JSON settings
 * must become IntuneDeploymentData, and action data must yield its vendor patch module id.
 * Encryptor must round-trip, must not give back the secret under another pass phrase, and must map
 * empty or null input to an empty string.
 */
using System.Security.Cryptography;
using IntunePlugin.Encryption;
using IntunePlugin.Extensions;
using Welrotec.PatchPublisher.Plugin.Core.DistributionSystem;
using Welrotec.PatchPublisher.Plugin.Core.DistributionSystem.Intune;
using Xunit;

namespace IntunePlugin.Tests
{
    public class SettingsAndSecretsTests
    {
        /// <summary>
        /// A minimal host data implementation, so the extension methods can be called on a chosen
        /// JSON string.
        /// </summary>
        private class DistributionSystemData : IDistributionSystemData
        {
            public string Data { get; set; }
        }

        [Fact]
        public void HostDataBecomesDeploymentDataAndVendorPatchModuleId()
        {
            var data = new DistributionSystemData
            {
                Data = "{\"ClientId\": \"client\", \"ClientSecret\": \"secret\", \"TenantId\": \"tenant\", \"AppCategory\": \"Patches\"}"
            }.ToIntuneDeploymentData();

            Assert.Equal(new[] { "client", "secret", "tenant", "Patches" }, new[] { data.ClientId, data.ClientSecret, data.TenantId, data.AppCategory });
            Assert.Equal("vpm-42", new IntuneActionData { Data = "{\"VendorPatchModuleId\": \"vpm-42\"}" }.GetVendorPatchModuleId());
        }

        [Fact]
        public void SecretsRoundTripAndNeedTheirPassPhrase()
        {
            var cipherText = Encryptor.Encrypt("client secret", "pass phrase");

            Assert.Equal("client secret", Encryptor.Decrypt(cipherText, "pass phrase"));
            string wrongResult = null;
            // A wrong pass phrase may either throw CryptographicException, which leaves
            // wrongResult null, or return other text; the assertion below accepts both.
            try
            {
                wrongResult = Encryptor.Decrypt(cipherText, "other phrase");
            }
            catch (CryptographicException)
            {
            }

            Assert.NotEqual("client secret", wrongResult);
            Assert.Equal(string.Empty, Encryptor.Encrypt(string.Empty, "pass phrase"));
            Assert.Equal(string.Empty, Encryptor.Decrypt(null, "pass phrase"));
        }
    }
}
