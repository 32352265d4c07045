/*
 * Declares how a line-of-business app is published to Intune, given its model, assignments, extra
 * packages, file name and deployment data.
 */
using Welrotec.PatchPublisher.Core.Model.Intune;
using Welrotec.PatchPublisher.Core.Model.SPS;
using Microsoft.Graph;
using System.Collections.Generic;
using System.Threading.Tasks;
using IntunePlugin.Authentication;

namespace IntunePlugin.Lob
{
    /// <summary>
    /// Defines Application Publisher.
    /// </summary>
    public interface ILobApplicationPublisher
    {
        /// <summary>
        /// The result comes back as a Response, which carries the Success and ErrorMessage fields.
        /// </summary>
        Task<Response> CreateAsync(
            IntuneMobileApp application, 
            List<IntuneAssignmentsModel> assignmentConnectionsList, 
            List<AdditionalPackage> additionalPackageList, 
            string fileName,
            IntuneDeploymentData intuneDeploymentData);
    }
}
