/*
 * Validates an AddInstanceSecurityCommand by running the injected
 * WorkflowInstanceSecurityValidator on each entry of WorkflowInstanceSecurities. No other rule is
 * defined.
 */
using FluentValidation;

namespace Dalsalix.Zalvalor.Workflow.CommandHandlers
{
    public class AddInstanceSecurityCommandValidator:AbstractValidator<AddInstanceSecurityCommand>
    {
        public AddInstanceSecurityCommandValidator(WorkflowInstanceSecurityValidator workflowInstanceSecurityDtoValidator)
        {
            RuleForEach(model => model.WorkflowInstanceSecurities).SetValidator(workflowInstanceSecurityDtoValidator);
        }
    }
}
