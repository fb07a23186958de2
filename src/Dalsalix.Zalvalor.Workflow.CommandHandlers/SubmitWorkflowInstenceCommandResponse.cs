/*
 * Extends the command response with the current and new workflow ids of a submission.
 */
using Dalsalix.Zalvalor.Infrastructure;

namespace Dalsalix.Zalvalor.Workflow.CommandHandlers
{
    public class SubmitWorkflowInstenceCommandResponse: CommandResponse
    {
        public string CurrentWorkflowId { get; set; }
        public string NewWorkflowId { get; set; }
    }
}
