/*
 * Extends the command response with the new instance's workflow id, current state and current
 * activity id. The second constructor forwards a failed validation result to the base response.
 */
using FluentValidation.Results;
using Dalsalix.Zalvalor.Infrastructure;
using Dalsalix.Zalvalor.Workflow.Infrastructure;

namespace Dalsalix.Zalvalor.Workflow.CommandHandlers
{
    public class CreateWorkflowInstenceCommandResponse: CommandResponse
    {
        public CreateWorkflowInstenceCommandResponse() { }
        public CreateWorkflowInstenceCommandResponse(ValidationResult validationResult): base(validationResult)
        {

        }
        public string WorkflowId { get; set; }
        public StateBase CurrentState { get; set; }
        public string CurrentActivityId { get; set; }
    }
}
