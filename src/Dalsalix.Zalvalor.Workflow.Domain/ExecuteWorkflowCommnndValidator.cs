/*
 * Decides whether an ExecuteWorkflowCommnnd may run against its workflow instance. The instance id
 * chain runs in order and stops at the first failure: presence, existence, not at the End state,
 * then whether the caller in WorkflowSecurityContext may run the instance's current activity. The
 * order matters because the later checks load the instance and dereference it, which relies on the
 * existence check having passed. A non-blank request payload must also parse as a JSON object.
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
    public class ExecuteWorkflowCommnndValidator : AbstractValidator<ExecuteWorkflowCommnnd>
    {
        private readonly IWorkflowRepository workflowRepository;
        private readonly WorkflowSecurityContext workflowSecurityContext;

        public ExecuteWorkflowCommnndValidator(IWorkflowRepository workflowRepository, WorkflowSecurityContext workflowSecurityContext)
        {
            this.workflowRepository = workflowRepository;
            this.workflowSecurityContext = workflowSecurityContext;

            // Do not reorder these checks: NotBeAtFinishedState and HavePrivilegesToExecute
            // dereference the loaded instance without a null check.
            RuleFor(w => w.WorkflowInstenceId).Cascade(CascadeMode.StopOnFirstFailure)
                                      .NotNull()
                                        .WithMessage("Workflow instence id require")
                                      .NotEmpty()
                                        .WithMessage("Workflow instence id require")
                                      .MustAsync(BeAnExistingWorkflowInstenceId)
                                        .WithMessage("Workflow instence id does not exist")
                                      .MustAsync(NotBeAtFinishedState)
                                        .WithMessage("Current workflow instence at its end state")
                                      .MustAsync(HavePrivilegesToExecute)
                                        .WithMessage("Insufficient privileges to execute the current activity");

            // Blank or whitespace-only payloads skip the JSON check, so omitting the payload is
            // allowed.
            When(w => !string.IsNullOrWhiteSpace(w.RequestPayload), () =>
            {
                RuleFor(w => w.RequestPayload)
                      .Must(BeValidJson)
                      .WithMessage("Request payload should be valid json object");
            });
        }

        /// <summary>
        /// Compares the Value of the instance's current state with Constants.End.Value. Each call
        /// reloads the instance from the repository.
        /// </summary>
        private async Task<bool> NotBeAtFinishedState(string workflowInstenceId, CancellationToken cancellationToken)
        {
            var workflowInstence = await workflowRepository.GetWorkflowInstenceByIdAsync(workflowInstenceId);
            return workflowInstence.CurrentState.Value != Constants.End.Value;
        }

        /// <summary>
        /// Access is granted if either list matches. An activity with neither roles nor user ids
        /// listed is open to every caller.
        /// </summary>
        private async Task<bool> HavePrivilegesToExecute(string workflowInstenceId, CancellationToken cancellationToken)
        {
            // The instance is fetched again instead of being shared with earlier rules. The
            // activity is then looked up by the instance's CurrentActivityId.
            var workflowInstence = await workflowRepository.GetWorkflowInstenceByIdAsync(workflowInstenceId);
            var currentActivity = await workflowRepository.GetActivityByIdAsync(workflowInstence.CurrentActivityId);
            // Example: roles [] and user ids [] make this true. Roles ["approver"] with caller
            // roles ["clerk"] make it false, so access then depends only on the user-id check
            // below.
            bool workflowSecurityContextHasRoleToExecute = (currentActivity.RolesRequireToExecute.Any() == false && currentActivity.UserIdsRequireToExecute.Any() == false) ||
                                                      (currentActivity.RolesRequireToExecute.Any(roleRequireToExecute => workflowSecurityContext.Roles.Contains(roleRequireToExecute)));

            // User ids are compared with InvariantCultureIgnoreCase, so "Abc" in the list grants
            // access to caller "abc".
            bool workflowSecurityContextHasUserToExecute =
                                  (currentActivity.UserIdsRequireToExecute.Any(uid => uid.Equals(workflowSecurityContext.UserId, StringComparison.InvariantCultureIgnoreCase)));

            return workflowSecurityContextHasRoleToExecute || workflowSecurityContextHasUserToExecute;
        }

        /// <summary>
        /// JObject.Parse accepts only a JSON object. A top-level array such as [1,2], a bare value,
        /// or malformed text throws, and the catch reports it as invalid.
        /// </summary>
        private bool BeValidJson(string requestPayload)
        {
            try
            {
                JObject.Parse(requestPayload);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Passes when an instence with this id is stored.
        /// </summary>
        private async Task<bool> BeAnExistingWorkflowInstenceId(string workflowInstenceId, CancellationToken cancellationToken)
        {
            return await workflowRepository.WorkflowInstenceExistsAsync(workflowInstenceId);
        }
    }
}
