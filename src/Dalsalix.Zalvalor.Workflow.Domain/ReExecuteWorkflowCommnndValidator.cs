/*
 * Checks a re-execution request with FluentValidation rules that query the workflow repository and
 * the caller's security context. The instance id is checked in this order: it must be present, it
 * must exist, it must not be at the end state, and the caller must have the right to execute the
 * instance's current activity. StopOnFirstFailure runs each later async check only after the
 * earlier ones pass. The activity id must name an activity already executed on that instance. A
 * non-blank payload must parse as a JSON object.
 */
using FluentValidation;
using Newtonsoft.Json.Linq;
using Dalsalix.Zalvalor.Workflow.Infrastructure;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Dalsalix.Zalvalor.Workflow.Domain
{
    public class ReExecuteWorkflowCommnndValidator : AbstractValidator<ReExecuteWorkflowCommnnd>
    {
        private readonly IWorkflowRepository workflowRepository;
        private readonly WorkflowSecurityContext workflowSecurityContext;

        public ReExecuteWorkflowCommnndValidator(IWorkflowRepository workflowRepository, WorkflowSecurityContext workflowSecurityContext)
        {
            this.workflowRepository = workflowRepository;
            this.workflowSecurityContext = workflowSecurityContext;

            // The order matters: NotBeAtFinishedState and HavePrivilegesToExecute load the
            // instance without a null check, so they rely on BeAnExistingWorkflowInstenceId having
            // passed first.
            RuleFor(w => w.WorkflowInstenceId).Cascade(CascadeMode.StopOnFirstFailure).NotNull().NotEmpty().WithMessage("Workflow instence id require").MustAsync(BeAnExistingWorkflowInstenceId).WithMessage("Workflow instence id does not exist").MustAsync(NotBeAtFinishedState).WithMessage("Current workflow instence at its end state").MustAsync(HavePrivilegesToExecute).WithMessage("Insufficient privileges to execute the current activity");
            RuleFor(w => w.ActivityId).Cascade(CascadeMode.StopOnFirstFailure).NotNull().NotEmpty().WithMessage("Activity id require").MustAsync(BeAnExecutedActivity).WithMessage("The provided activity has never been executed");
            // Blank or whitespace payloads skip this rule, so a payload is optional. For example
            // "[1,2]" is valid JSON but fails, because JObject.Parse only accepts an object.
            RuleFor(w => w.RequestPayload).Must(BeValidJson).WithMessage("Request payload should be valid json object").When(w => !string.IsNullOrWhiteSpace(w.RequestPayload));
        }

        private async Task<bool> BeAnExecutedActivity(ReExecuteWorkflowCommnnd reExecuteWorkflowCommnnd, string activityId, CancellationToken cancellationToken)
        {
            // The lookup is scoped to the command's instance id, so an activity that was executed
            // only on another instance fails this rule.
            return await this.workflowRepository.IsAnExecutedActivity(reExecuteWorkflowCommnnd.WorkflowInstenceId, activityId);
        }

        /// <summary>
        /// Compares the current state's Value with Constants.End's, since a stored instance never
        /// holds that very object.
        /// </summary>
        private async Task<bool> NotBeAtFinishedState(string workflowInstenceId, CancellationToken cancellationToken)
        {
            var workflowInstence = await this.workflowRepository.GetWorkflowInstenceByIdAsync(workflowInstenceId);
            return workflowInstence.CurrentState.Value != Constants.End.Value;
        }

        private async Task<bool> HavePrivilegesToExecute(string workflowInstenceId, CancellationToken cancellationToken)
        {
            var workflowInstence = await this.workflowRepository.GetWorkflowInstenceByIdAsync(workflowInstenceId);
            // Privileges are judged against the instance's current activity, not against the
            // ActivityId supplied in the command.
            var currentActivity = await this.workflowRepository.GetActivityByIdAsync(workflowInstence.CurrentActivityId);

            var hasRoleRequirement = currentActivity.RolesRequireToExecute.Any();
            var hasUserRequirement = currentActivity.UserIdsRequireToExecute.Any();
            // An activity that lists neither roles nor user ids can be executed by any caller.
            if (!hasRoleRequirement && !hasUserRequirement)
            {
                return true;
            }

            // Either requirement is enough. Given roles [Manager] and user ids [u1], a caller
            // passes with the role Manager or with user id "U1", because the user id comparison
            // ignores case.
            var workflowSecurityContextHasRoleToExecute = hasRoleRequirement && currentActivity.RolesRequireToExecute.Any(roleRequireToExecute => this.workflowSecurityContext.Roles.Contains(roleRequireToExecute));
            var workflowSecurityContextHasUserToExecute = hasUserRequirement && currentActivity.UserIdsRequireToExecute.Any(uid => uid.Equals(this.workflowSecurityContext.UserId, StringComparison.InvariantCultureIgnoreCase));
            return workflowSecurityContextHasRoleToExecute || workflowSecurityContextHasUserToExecute;
        }

        private bool BeValidJson(string requestPayload)
        {
            try
            {
                // Any exception from parsing becomes a false result and is not passed on.
                JObject.Parse(requestPayload);
                return true;
            }
            catch
            {
                return false;
            }
        }

        private async Task<bool> BeAnExistingWorkflowInstenceId(string workflowInstenceId, CancellationToken cancellationToken)
        {
            return await this.workflowRepository.WorkflowInstenceExistsAsync(workflowInstenceId);
        }
    }
}
