/*
 * Persistence contract for workflow definitions (workflows, activities, actions, transitions and
 * assemblies), for workflow instances and for their per-activity logs. Create methods are paired
 * with existence checks so callers can reject duplicate ids and names before writing. The
 * re-execution code reads an activity's executed log and transitions, loads its actions and
 * assemblies, and then removes, saves or updates activity logs.
 */
using Dalsalix.Zalvalor.Workflow.Infrastructure;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Dalsalix.Zalvalor.Workflow.Domain
{
    public interface IWorkflowRepository
    {
        Task<Activity> GetActivityByIdAsync(string activityId);
        Task<WorkflowInstence> GetWorkflowInstenceByIdAsync(string workflowInstenceId);
        Task<bool> UpdateWorkflowInstenceAsync(WorkflowInstence workflowInstence);
        Task<bool> UpdateWorkflowInstenceSecurityAsync(WorkflowInstence workflowInstence);
        /// <summary>
        /// Callers treat each transition's State as a possible outcome of the activity. The factory
        /// offers these states as allowed results. The re-executor then picks the single transition
        /// whose State matches case-insensitively, so two matching transitions on one activity make
        /// that lookup throw.
        /// </summary>
        IEnumerable<ActivityTransition> GetWorkflowActivityTransitions(string activityId);
        IEnumerable<WorkflowInstence> GetWorkflowInstencesForRoles(string[] roles, string currentUserId, List<string> ids, int pageSize, int pageNumber);
        IEnumerable<Domain.Workflow> GetWorkflows(int pageSize, int pageNumber);
        Task<bool> CreateWorkflowAsync(Domain.Workflow workflow);
        Task<bool> WorkflowItemIdExistsAsync(string workflowItemId);
        Task<bool> WorkflowItemNameExistsAsync(string workFlowName);
        Task<bool> CreateActivityAsync(Activity activity);
        Task<bool> ActivityNameExistsForWorkflowAsync(string activityName, string workflowId);
        Task<bool> ActivityItemIdExistsAsync(string activityItemId);
        Task<bool> CreateActivityActionAsync(ActivityAction activityAction);
        Task<bool> ClassNameExistsForActivityIdAsync(string activityId, string className);
        Task<bool> CreateActivityTransitionAsync(ActivityTransition activityTransition);
        Task<WorkflowInstanceActivityLog> GetWorkflowInstanceActivityLog(string activityId, string workflowInstanceId);
        /// <summary>
        /// The re-execution code orders the returned actions by Order before turning their
        /// ActionClassName values into instances.
        /// </summary>
        IEnumerable<ActivityAction> GetActivityActionsByActivityId(string activityId);
        Task<bool> WorkflowInstenceExistsAsync(string workflowInstenceId);
        Task<bool> CreateWorkflowInstenceAsync(WorkflowInstence workflowInstence);
        Task<bool> ActivityActionItemIdExistsAsync(string activityActionItemId);
        Task<bool> RoleExistsByNameAsync(string roleName);
        Task<bool> CreateActivitiesAsync(IEnumerable<Activity> activities);
        Task<bool> CreateActivityActionsAsync(IEnumerable<ActivityAction> activityActions);
        Task<bool> CreateActivityTransitionsAsync(IEnumerable<ActivityTransition> activityTransitions);
        Task<bool> ActivityTransitionIdExistsAsync(string activityTransitionId);
        Task<Activity> GetStartActivityAsync(string workflowId);
        Task<bool> WorkflowAssemblyIdExistsAsync(string workflowAssemblyId);
        Task<bool> PackageNameExistsForWorkflowAsync(string workflowId, string packageName);
        Task<bool> CreateWorkflowAssemblyAsync(WorkflowAssembly workflowAssembly);
        Task<bool> UserExistsAsync(string userId);
        /// <summary>
        /// The re-execution code passes the ItemIds of these assemblies to IAssemblyRepository to
        /// scope its class lookups.
        /// </summary>
        IEnumerable<WorkflowAssembly> GetWorkflowAssembliesByWorkflowId(string workflowId);
        Task<bool> SaveWorkflowInstanceActivityLog(WorkflowInstanceActivityLog workflowInstanceActivityLog);
        /// <summary>
        /// The re-executor calls this when a re-run yields the same state as before. It passes a
        /// freshly built log object with a new ItemId, not one that was loaded.
        /// </summary>
        Task<bool> UpdateWorkflowInstanceActivityLog(WorkflowInstanceActivityLog workflowInstanceActivityLog);
        Task<WorkflowInstanceActivityLog> GetPreviousActivity(string workflowInstanceId, string activityId);
        Task<WorkflowInstanceActivityLog> GetNextActivity(string workflowInstanceId, string activityId);
        Task<WorkflowInstanceActivityLog> GetActivity(string workflowInstanceId, string activityId);
        Task<WorkflowInstanceActivityLog> GetFirstActivity(string workflowInstanceId);
        Task<bool> IsAnExecutedActivity(string workflowInstenceId, string activityId);
        /// <summary>
        /// Both the factory and the re-executor dereference the result without a null check, so
        /// re-execution needs an executed log for that activity and instance.
        /// </summary>
        Task<WorkflowInstanceActivityLog> GetExecutedInstanceActivityLog(string workflowInstanceId, string activityId);
        /// <summary>
        /// The re-executor removes each returned log. It revokes the actions of every one except
        /// the log for the re-executed activity itself.
        /// </summary>
        IEnumerable<WorkflowInstanceActivityLog> GetWorkflowInstanceActivityLogsFromActivity(string workflowInstanceId, string activityId);
        IEnumerable<WorkflowInstanceActivityLog> GetWorkflowInstanceActivityLogsByInstanceId(string workflowInstanceId);
        /// <summary>
        /// Called only after that log's activity actions have been revoked.
        /// </summary>
        Task<bool> RemoveWorkflowInstanceActivityLog(WorkflowInstanceActivityLog instanceActivityLog);
        Task<bool> MarkEntitiesAsComplited(List<KeyValuePair<string, object>> dataContext);
        Task<bool> WorkflowInstanceActivityLogExists(string activityId, string workflowInstanceId);
        IEnumerable<WorkflowInstence> GetWorkflowInstencesByIds(IEnumerable<string> workflowInstanceIds);
        Task<WorkflowInstancePermission> GetWorkflowInstancePermissionAsync(string workflowId);
    }
}
