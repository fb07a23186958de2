/*
 * Carries the same inputs as an execution command, plus the activity to re-run and a PreExecute
 * flag; the validator requires that activity to have run before on the instance.
 */
using Dalsalix.Zalvalor.Workflow.Infrastructure;

namespace Dalsalix.Zalvalor.Workflow.Domain
{
    public class ReExecuteWorkflowCommnnd
    {
        public string WorkflowInstenceId { get; set; }
        public string RequestPayload { get; set; }
        public Entity[] Entities { get; set; }
        public Connection[] Connections { get; set; }
        public string ActivityId { get; set; }
        public bool PreExecute { get; set; }
    }
}
