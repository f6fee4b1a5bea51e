using InstanceManagerPlugin;
using ModuleShared;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace ADSModule {
    /// <summary>
    /// Templates are stored on the local controller and are found by integer Id when deleted and by
    /// the template object when updated or deployed.
    /// </summary>
    public interface ITemplateManager {
        /// <summary>
        /// Stores a new deployment template on the local machine
        /// </summary>
        /// <param name="Name">The name of the new deployment template</param>
        /// <returns>ActionResult indicating the the status of the update</returns>
        ActionResult CreateTemplate(string Name);

        /// <summary>
        /// Applies a DeploymentTemplate to the given instance using the supplied arguments
        /// </summary>
        /// <param name="fromTemplate">What deployment template to deploy</param>
        /// <param name="remote">What instance to deploy it onto. Use a LocalADSInstance for local.</param>
        /// <param name="FriendlyName">Name of the new instance to create</param>
        /// <param name="Tag">A group or tag to apply to the new instance</param>
        /// <param name="NewUsername">New username to use, optional</param>
        /// <param name="NewPassword">New password to use, optional</param>
        /// <param name="NewEmail">Optional, email address to associate the new instance with. Subject to templates settings</param>
        /// <param name="PostCreate">Optional, specific actions to invoke after the instance has been created.</param>
        /// <param name="StartOnBoot">Optional, start the new instance on boot of ADS and AMP Services</param>
        /// <param name="WithTask">Optional, ActiveTask for which this Deployment is being applied under</param>
        /// <returns>ActionResult containing the AMPInstance created, (null) if the deployment failed</returns>
        Task<ActionResult<AMPInstanceBase>> DeployTemplate(DeploymentTemplate fromTemplate, IADSInstance remote, String FriendlyName = null, String Tag = null, String NewUsername = null, String NewPassword = null, String NewEmail = null, PostCreateAppActions PostCreate = default, bool StartOnBoot = false, RunningTask WithTask = null, Dictionary<string, string>? ExtraProvisionSettings = null, IEnumerable<string>? RequiredTags = null);

        /// <summary>
        /// Gets the collection of all local deployment templates
        /// </summary>
        /// <returns></returns>
        IEnumerable<DeploymentTemplate> GetTemplates();

        /// <summary>
        /// Updates a given deployment template with this ones values
        /// </summary>
        /// <param name="toUpdate">The updated deployment template template to save</param>
        /// <returns>ActionResult indicating the the status of the update</returns>
        ActionResult UpdateTemplate(DeploymentTemplate toUpdate);

        /// <summary>
        /// Removes the deployment template from the local controller
        /// </summary>
        /// <param name="Id">Template ID to remove.</param>
        /// <returns>ActionResult indicating the the status of the update</returns>
        ActionResult DeleteTemplate(int Id);
    }
}
