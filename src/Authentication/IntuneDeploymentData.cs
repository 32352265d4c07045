using Newtonsoft.Json;

namespace IntunePlugin.Authentication
{
    /// <summary>
    /// ClientId, TenantId and ClientSecret feed the client-credentials token request; AppCategory
    /// and MaxDetectionRules are publish settings.
    /// </summary>
    public class IntuneDeploymentData
    {
        /// <summary>
        /// Gets the client identifier.
        /// </summary>
        public string ClientId { get; set; }

        /// <summary>
        /// Gets the tenant identifier.
        /// </summary>
        public string TenantId { get; set; }

        /// <summary>
        /// Gets the client secret.
        /// </summary>
        public string ClientSecret { get; set; }

        /// <summary>
        /// Gets the application category.
        /// </summary>
        public string AppCategory { get; set; }

        /// <summary>
        /// Gets the maximum number of detection rules.
        /// </summary>
        public int MaxDetectionRules { get; set; }
    }
}
