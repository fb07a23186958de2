/*
 * Checks a SubmitWorkflowInstenceCommand with three independent rules. The current instance id
 * must exist, while the new instance id and the new workflow id must not exist yet. Each chain
 * stops at its first failure, so the repository lookups run only for ids that are non-null and
 * non-empty. The three predicates share the single injected repository.
 */
using FluentValidation;
using Dalsalix.Zalvalor.Workflow.Domain;
using System.Threading;
using System.Threading.Tasks;
namespace Dalsalix.Zalvalor.Workflow.CommandHandlers
{
    public class SubmitWorkflowInstenceCommandValidator : AbstractValidator<SubmitWorkflowInstenceCommand>
    {
        private readonly IWorkflowRepository workflowRepository;

        public SubmitWorkflowInstenceCommandValidator(IWorkflowRepository workflowRepository)
        {
            this.workflowRepository = workflowRepository;

            RuleFor(wfi => wfi.CurrentWorkflowInstanceId).Cascade(CascadeMode.StopOnFirstFailure).NotNull().NotEmpty().WithMessage("current Workflow id require")
                .MustAsync(IsWorkflowInstanceIdExist).WithMessage("Workflow id not found");
            
            RuleFor(wfi => wfi.NewWorkflowInstanceId).Cascade(CascadeMode.StopOnFirstFailure).NotNull().NotEmpty().WithMessage("Workflow instence id require")
                .MustAsync(NotBeAnExistingWorkflowInstenceId).WithMessage("Workflow instence id already exists");

            RuleFor(wfi => wfi.NewWorkflowId).Cascade(CascadeMode.StopOnFirstFailure).NotNull().NotEmpty().WithMessage("Workflow instence id require")
                .MustAsync(NotBeAnExistingWorkflowId).WithMessage("Workflow id already exists");
        }

        /// <summary>
        /// Passes when the repository reports that the instance exists. It is the inverse of
        /// NotBeAnExistingWorkflowInstenceId, which uses the same lookup.
        /// </summary>
        private async Task<bool> IsWorkflowInstanceIdExist(string workflowInstenceId, CancellationToken cancellationToken)
        {
            return await workflowRepository.WorkflowInstenceExistsAsync(workflowInstenceId);
        }
        /// <summary>
        /// Rejects a new instance id that is already taken, so submitting cannot reuse an existing
        /// instance.
        /// </summary>
        private async Task<bool> NotBeAnExistingWorkflowInstenceId(string workflowInstenceId, CancellationToken cancellationToken)
        {
            var workflowInstenceExists = await workflowRepository.WorkflowInstenceExistsAsync(workflowInstenceId);
            return !workflowInstenceExists;
        }

        /// <summary>
        /// Checks the new workflow id against existing workflow item ids, not instance ids, and an
        /// existing match fails the rule.
        /// </summary>
        private async Task<bool> NotBeAnExistingWorkflowId(string workflowItemId, CancellationToken cancellationToken)
        {
            var workflowExists = await workflowRepository.WorkflowItemIdExistsAsync(workflowItemId);
            return !workflowExists;
        }

    }
}
