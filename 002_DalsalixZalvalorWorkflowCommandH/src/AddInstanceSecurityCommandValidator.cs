using FluentValidation;

namespace Dalsalix.Zalvalor.Workflow.CommandHandlers
{
    public class AddInstanceSecurityCommandValidator:AbstractValidator<AddInstanceSecurityCommand>
    {
        /// <summary>
        /// The only rule is the per-item check of each entry in WorkflowInstanceSecurities by the
        /// injected validator.
        /// </summary>
        public AddInstanceSecurityCommandValidator(WorkflowInstanceSecurityValidator workflowInstanceSecurityDtoValidator)
        {
            RuleFor(model => model.WorkflowInstanceSecurities).SetCollectionValidator(workflowInstanceSecurityDtoValidator);
        }
    }
}
