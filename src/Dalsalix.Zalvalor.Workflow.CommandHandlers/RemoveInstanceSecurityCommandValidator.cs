/*
 * Validates a RemoveInstanceSecurityCommand by running the injected
 * WorkflowInstanceSecurityValidator on each entry of WorkflowInstanceSecurities. No other rule is
 * defined.
 */
using FluentValidation;

namespace Dalsalix.Zalvalor.Workflow.CommandHandlers
{
    public class RemoveInstanceSecurityCommandValidator:AbstractValidator<RemoveInstanceSecurityCommand>
    {
        public RemoveInstanceSecurityCommandValidator(WorkflowInstanceSecurityValidator workflowInstanceSecurityDtoValidator)
        {
            RuleForEach(model => model.WorkflowInstanceSecurities).SetValidator(workflowInstanceSecurityDtoValidator);
        }
    }
}
