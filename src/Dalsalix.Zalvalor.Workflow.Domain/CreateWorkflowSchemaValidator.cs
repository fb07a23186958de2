/*
 * Validates a new Workflow definition. Both ItemId and WorkFlowName must be non-empty and not
 * already used by a stored workflow. Each property chain stops at its first failure, so the
 * duplicate lookups against IWorkflowRepository run only for filled-in values. The two chains are
 * independent, so one request can report both an id error and a name error.
 */
using FluentValidation;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Dalsalix.Zalvalor.Workflow.Domain
{
    public class CreateWorkflowSchemaValidator : AbstractValidator<Workflow>
    {
        private readonly IWorkflowRepository workflowRepository;

        public CreateWorkflowSchemaValidator(IWorkflowRepository workflowRepository)
        {
            this.workflowRepository = workflowRepository;

            RuleFor(w => w.ItemId).Cascade(CascadeMode.StopOnFirstFailure)
                                      .NotNull()
                                        .WithMessage("Workflow id require")
                                      .NotEmpty()
                                        .WithMessage("Workflow id require")
                                      .MustAsync(NotBeAnExistingWorkflowItemId)
                                        .WithMessage("Work flow item id already exists");

            // Names are checked for uniqueness by name alone across all workflows, separately from
            // the id check.
            RuleFor(w => w.WorkFlowName).Cascade(CascadeMode.StopOnFirstFailure)
                                     .NotNull()
                                       .WithMessage("Workflow name require")
                                     .NotEmpty()
                                       .WithMessage("Workflow name require")
                                     .MustAsync(NotBeAnExistingWorkflowItemName)
                                       .WithMessage("Work flow name already exists");

        }

        /// <summary>
        /// Inverts the repository's existence result. An existing name makes the rule fail with the
        /// already-exists message.
        /// </summary>
        private async Task<bool> NotBeAnExistingWorkflowItemName(string workFlowName, CancellationToken cancellationToken)
        {
            var workflowItemNameExists = await workflowRepository.WorkflowItemNameExistsAsync(workFlowName);
            return !workflowItemNameExists;
        }

        /// <summary>
        /// Passes only when no workflow item with this id is stored yet.
        /// </summary>
        private async Task<bool> NotBeAnExistingWorkflowItemId(string workflowItemId, CancellationToken cancellationToken)
        {
            var workflowItemIdExists = await workflowRepository.WorkflowItemIdExistsAsync(workflowItemId);
            return !workflowItemIdExists;
        }
    }
}
