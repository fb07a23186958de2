/*
 * Checks a new WorkflowInstence before creation. Its WorkflowId must be set and name an existing
 * workflow, and its own ItemId must be set and not yet used. Within each chain, StopOnFirstFailure
 * means the repository is queried only for non-empty values, so a blank id yields one message and
 * no lookup. The two chains run independently, so a request can fail on both ids.
 */
using FluentValidation;
using System.Threading.Tasks;
using System.Threading;
using System;

namespace Dalsalix.Zalvalor.Workflow.Domain
{
    public class CreateWorkflowInstenceValidator : AbstractValidator<WorkflowInstence>
    {
        private readonly IWorkflowRepository workflowRepository;

        public CreateWorkflowInstenceValidator(IWorkflowRepository workflowRepository)
        {
            this.workflowRepository = workflowRepository;

            RuleFor(wfi => wfi.WorkflowId).Cascade(CascadeMode.StopOnFirstFailure)
                                      .NotNull()
                                        .WithMessage("Workflow id require")
                                      .NotEmpty()
                                        .WithMessage("Workflow id require")
                                      .MustAsync(BeAnExistingWorkflowId)
                                        .WithMessage("Workflow id not found");

            // ItemId here is the instance's own id and is checked against stored instences, not
            // against workflows.
            RuleFor(wfi => wfi.ItemId).Cascade(CascadeMode.StopOnFirstFailure)
                                      .NotNull()
                                        .WithMessage("Workflow instence id require")
                                      .NotEmpty()
                                        .WithMessage("Workflow instence id require")
                                      .MustAsync(NotBeAnExistingWorkflowInstenceId)
                                        .WithMessage("Workflow instence id already exists");
        }

        /// <summary>
        /// Returns true only when no instence with this id exists. An id already in the store makes
        /// the rule fail with the already-exists message.
        /// </summary>
        private async Task<bool> NotBeAnExistingWorkflowInstenceId(string workflowInstenceId, CancellationToken cancellationToken)
        {
            var workflowInstenceExists = await workflowRepository.WorkflowInstenceExistsAsync(workflowInstenceId);
            return !workflowInstenceExists;
        }

        /// <summary>
        /// Same existence lookup as in the assembly validator. The instance may only reference a
        /// workflow that has been stored.
        /// </summary>
        private async Task<bool> BeAnExistingWorkflowId(string workflowItemId, CancellationToken cancellationToken)
        {
            return await workflowRepository.WorkflowItemIdExistsAsync(workflowItemId);
        }
    }
}
