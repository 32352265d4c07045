using IntunePlugin.Extensions;

namespace IntunePlugin.Authentication
{
    /// <summary>
    /// Holds the deployment data that the token request reads its tenant, client id and secret
    /// from.
    /// </summary>
    public class GraphApiAuthContext
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="GraphApiAuthContext" /> class.
        /// </summary>
        /// <param name="intuneDeploymentData">The credentials.</param>
        public GraphApiAuthContext(IntuneDeploymentData intuneDeploymentData)
        {
            // The constructor accepts null; Create rejects null before a token request reaches
            // DeploymentData.
            this.DeploymentData = intuneDeploymentData;
        }

        public IntuneDeploymentData DeploymentData { get; }

        /// <summary>
        /// Creates the specified credentials.
        /// </summary>
        /// <param name="credentials">The intune deployment data.</param>
        /// <returns>GraphApiAuthContext .</returns>
        public static GraphApiAuthContext Create(IntuneDeploymentData credentials)
        {
            credentials.ThrowIfNull(nameof(IntuneDeploymentData));
            return new GraphApiAuthContext(credentials);
        }
    }
}
