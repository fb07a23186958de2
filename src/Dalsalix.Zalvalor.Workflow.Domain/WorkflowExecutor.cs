/*
 * Runs one step of a workflow instance. The activity's actions run in order against a shared
 * execution context, and the instance is advanced and the step logged only if all of them succeed.
 * Advancing picks the transition whose state matches the context's WorkflowState after the actions
 * ran. With a match, the instance moves to that transition's target activity at the start state;
 * without one, it is marked ended. An activity log entry is then inserted or updated for the
 * activity and instance, and entities are marked completed when the next activity is an Estimation
 * activity.
 */
using FluentValidation.Results;
using Dalsalix.Zalvalor.Workflow.Infrastructure;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace Dalsalix.Zalvalor.Workflow.Domain
{
    public class WorkflowExecutor : IWorkflowExecutor
    {
        private readonly IWorkflowRepository workflowRepository;
        private readonly WorkflowSecurityContext workflowSecurityContext;
        private readonly WorkflowExecutionContext workflowExecutionContext;
        private readonly WorkflowInstenceDomainService workflowInstenceDomainService;

        public WorkflowExecutor(WorkflowExecutionContext workflowExecutionContext, IWorkflowRepository workflowRepository, WorkflowInstenceDomainService workflowInstenceDomainService, WorkflowSecurityContext workflowSecurityContext)
        {
            this.workflowSecurityContext = workflowSecurityContext;
            this.workflowRepository = workflowRepository;
            this.workflowExecutionContext = workflowExecutionContext;
            this.workflowInstenceDomainService = workflowInstenceDomainService;
        }

        public async Task<ValidationResult> Execute()
        {
            // The actions run first. A failing result skips everything below, so nothing is
            // updated or logged and that result is returned unchanged.
            ValidationResult executionResult = await this.ExecuteActions();

            if (executionResult.IsValid)
            {
                WorkflowInstence workflowInstence = new WorkflowInstence
                {
                    ItemId = this.workflowExecutionContext.WorkflowItemId,
                    DataContext = this.workflowExecutionContext.DataContext,
                    CurrentState = this.workflowExecutionContext.WorkflowState.State,
                    LastUpdateDate = DateTime.UtcNow,
                    LastUpdatedBy = this.workflowSecurityContext.UserId,
                    CurrentActivityId = this.workflowExecutionContext.ActivityId
                };


                // TransitToNextActivityState changes workflowInstence in place (CurrentState, and
                // possibly CurrentActivityId). It returns true in both branches, so the update
                // always follows.
                var transitedToNextActivityState = this.TransitToNextActivityState(workflowInstence);
                if (transitedToNextActivityState)
                {
                    await this.workflowInstenceDomainService.UpdateWorkflowInstence(workflowInstence);
                }

                // The log stores the state the context held, not the state after the transition.
                // ToActivityId reads the instance after the transition, so it is the next
                // activity, or the same activity when the instance ended.
                var workflowInstanceActivityLog = new WorkflowInstanceActivityLog()
                {
                    ActivityId = this.workflowExecutionContext.ActivityId,
                    WorkflowId = this.workflowExecutionContext.WorkflowId,
                    ActivityState = this.workflowExecutionContext.WorkflowState.State,
                    WorkflowInstanceId = this.workflowExecutionContext.WorkflowItemId,
                    CreateDate = DateTime.UtcNow,
                    CreatedBy = this.workflowSecurityContext.UserId,
                    LastUpdateDate = DateTime.UtcNow,
                    LastUpdatedBy = this.workflowSecurityContext.UserId,
                    ItemId = Guid.NewGuid().ToString(),
                    TenantId = this.workflowSecurityContext.TenantId,
                    Connections = this.workflowExecutionContext.Connections,
                    Entities = this.workflowExecutionContext.Entities,
                    RequestPayload = this.workflowExecutionContext.RequestPayload,
                    FromActivityId = this.workflowExecutionContext.ActivityId,
                    ToActivityId = workflowInstence.CurrentActivityId,
                    DataContext = this.workflowExecutionContext.DataContext,
                    ActivityType = this.workflowExecutionContext.CurrentActivityType
                };

                // The existence check uses activity id and instance id, so re-running an activity
                // overwrites its earlier log entry instead of adding a second one.
                var workflowInstanceActivityLogExists = await this.workflowRepository.WorkflowInstanceActivityLogExists(workflowInstanceActivityLog.ActivityId, workflowInstanceActivityLog.WorkflowInstanceId);
                if (workflowInstanceActivityLogExists)
                {
                    await this.workflowRepository.UpdateWorkflowInstanceActivityLog(workflowInstanceActivityLog);
                }
                else
                {
                    await this.workflowRepository.SaveWorkflowInstanceActivityLog(workflowInstanceActivityLog);
                }

                // When the instance has ended, ToActivityId equals the activity just run, so the
                // Estimation check then applies to that activity.
                Activity nextActivity = await workflowRepository.GetActivityByIdAsync(workflowInstanceActivityLog.ToActivityId);

                if (nextActivity.ActivityType == ActivityType.Estimation)
                {
                    await this.workflowRepository.MarkEntitiesAsComplited(this.workflowExecutionContext.DataContext);
                }
            }
            return executionResult;
        }

        /// <summary>
        /// Example: the current activity has transitions Approve→A2 and Reject→A3. A context state
        /// of "approve" matches case-insensitively, so the instance moves to A2 at Constants.Start.
        /// A state of "Hold" matches nothing, so it is set to Constants.End and the activity stays.
        /// </summary>
        private bool TransitToNextActivityState(WorkflowInstence workflowInstence)
        {
            var workflowActivityTransitions = this.workflowRepository.GetWorkflowActivityTransitions(workflowInstence.CurrentActivityId);
            // SingleOrDefault throws if two transitions of this activity share a state value when
            // case is ignored, so transition states must be unique within an activity.
            var activityTransitionToTransitState = workflowActivityTransitions.SingleOrDefault(wt => wt.State.Value.Equals(workflowInstence.CurrentState.Value, StringComparison.InvariantCultureIgnoreCase));
            if (activityTransitionToTransitState == null)
            {
                workflowInstence.CurrentState = Constants.End;
                return true;
            }

            workflowInstence.CurrentState = Constants.Start;
            workflowInstence.CurrentActivityId = activityTransitionToTransitState.ToActivityId;

            return true;
        }

        /// <summary>
        /// Actions run one after another in the enumeration order of ActivityActions; the first
        /// invalid result is returned and the remaining actions are skipped. An empty list yields a
        /// new, valid ValidationResult.
        /// </summary>
        private async Task<ValidationResult> ExecuteActions()
        {
            foreach (var action in this.workflowExecutionContext.ActivityActions)
            {
                ValidationResult executionResult = await action.Invoke(this.workflowExecutionContext);
                if (!executionResult.IsValid)
                {
                    return executionResult;
                }
            }
            return new ValidationResult();
        }
    }
}
