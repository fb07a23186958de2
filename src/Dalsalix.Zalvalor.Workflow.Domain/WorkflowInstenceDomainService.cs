/*
 * Creates, updates and secures workflow instances through IWorkflowRepository. A new instance gets
 * its CurrentActivityId from SetInstenceStartupActivity. CreateWorkflowInstence then copies that
 * activity's type and resolves the workflow's permission through PermissionInterprator into
 * execute and read lists. Later saves refresh the activity type, and the add and remove security
 * methods rewrite both lists together, so after each of these calls read access mirrors execute
 * access.
 */
using System.Linq;
using System.Threading.Tasks;
using Dalsalix.Zalvalor.Workflow.Infrastructure;

namespace Dalsalix.Zalvalor.Workflow.Domain
{
    public class WorkflowInstenceDomainService
    {
        private readonly IWorkflowRepository workflowRepository;
        private readonly PermissionInterprator permissionInterprator;
        private readonly WorkflowSecurityContext workflowSecurityContext;

        public WorkflowInstenceDomainService(IWorkflowRepository workflowRepository,WorkflowSecurityContext workflowSecurityContext, PermissionInterprator permissionInterprator)
        {
            this.workflowRepository = workflowRepository;
            this.permissionInterprator = permissionInterprator;
            this.workflowSecurityContext = workflowSecurityContext;
        }

        /// <summary>
        /// Expects CurrentActivityId to name an existing activity; a null result from
        /// GetActivityByIdAsync would throw on the next line.
        /// </summary>
        public async Task<bool> CreateWorkflowInstence(WorkflowInstence workflowInstence)
        {
            var activity = await workflowRepository.GetActivityByIdAsync(workflowInstence.CurrentActivityId);
            workflowInstence.ActivityType = activity.ActivityType;

            var permission = await workflowRepository.GetWorkflowInstancePermissionAsync(workflowInstence.WorkflowId);
            // The chained assignment puts one array into both the execute and read properties.
            // When the permission has no owner token, that array is the permission's own.
            workflowInstence.RolesAllowedToExecute = workflowInstence.RolesAllowedToRead = permissionInterprator.InterprateRoles(permission);
            workflowInstence.UserIdsRequireToExecute = workflowInstence.IdsAllowedToRead = permissionInterprator.InterprateUserIds(permission);

            return await workflowRepository.CreateWorkflowInstenceAsync(workflowInstence);
        }

        /// <summary>
        /// Changes the object only in memory. When the workflow has no start activity it returns
        /// false and leaves CurrentActivityId untouched, so call it before CreateWorkflowInstence.
        /// </summary>
        public async Task<bool> SetInstenceStartupActivity(WorkflowInstence workflowInstence)
        {
            var startupActivity = await workflowRepository.GetStartActivityAsync(workflowInstence.WorkflowId);
            if (startupActivity is not null)
                workflowInstence.CurrentActivityId = startupActivity.ItemId;

            return startupActivity is not null;
        }

        public async Task<WorkflowInstence> GetWorkflowInstance(string id)
        {
            return await workflowRepository.GetWorkflowInstenceByIdAsync(id);
        }

        public async Task<bool> UpdateWorkflowInstence(WorkflowInstence workflowInstence)
        {
            // Re-deriving ActivityType keeps the stored type in step with CurrentActivityId after
            // a move to another activity.
            var activity = await workflowRepository.GetActivityByIdAsync(workflowInstence.CurrentActivityId);
            workflowInstence.ActivityType = activity.ActivityType;
            return await workflowRepository.UpdateWorkflowInstenceAsync(workflowInstence);
        }


        public async Task<bool> AddInstanceSecurity(string workflowInstanceId, string[] roleExecutors, string[] userExecutors)
        {
            var workflowInstance = await workflowRepository.GetWorkflowInstenceByIdAsync(workflowInstanceId);
            var existingRoleExecutors = workflowInstance.RolesAllowedToExecute;
            var existingUserExecutors = workflowInstance.UserIdsRequireToExecute;
            // Union merges without duplicates, so existing {admin} plus {editor, admin} gives
            // {admin, editor}. A null argument makes Union throw.
            var combinedRoleExecutors = existingRoleExecutors.Union(roleExecutors);
            var combinedUserExecutors = existingUserExecutors.Union(userExecutors);

            // The read lists are replaced by the merged execute lists, so any read entry that
            // differed from the execute list is overwritten.
            workflowInstance.RolesAllowedToExecute = workflowInstance.RolesAllowedToRead = combinedRoleExecutors.ToArray();
            workflowInstance.UserIdsRequireToExecute = workflowInstance.IdsAllowedToRead = combinedUserExecutors.ToArray();

            return await workflowRepository.UpdateWorkflowInstenceSecurityAsync(workflowInstance);
        }

        public async Task<bool> RemoveInstanceSecurity(string workflowInstanceId, string[] roleExecutors, string[] userExecutors)
        {
            var workflowInstance = await workflowRepository.GetWorkflowInstenceByIdAsync(workflowInstanceId);
            var existingRoleExecutors = workflowInstance.RolesAllowedToExecute;
            var existingUserExecutors = workflowInstance.UserIdsRequireToExecute;
            // Except also collapses duplicates in the existing list, so {admin, editor, admin}
            // minus {editor} gives {admin}.
            var combinedRoleExecutors = existingRoleExecutors.Except(roleExecutors);
            var combinedUserExecutors = existingUserExecutors.Except(userExecutors);

            workflowInstance.RolesAllowedToExecute = workflowInstance.RolesAllowedToRead = combinedRoleExecutors.ToArray();
            workflowInstance.UserIdsRequireToExecute = workflowInstance.IdsAllowedToRead = combinedUserExecutors.ToArray();

            return await workflowRepository.UpdateWorkflowInstenceSecurityAsync(workflowInstance);
        }
    }
}
