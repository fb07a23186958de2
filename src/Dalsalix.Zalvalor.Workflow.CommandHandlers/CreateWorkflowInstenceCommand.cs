/*
 * Carries the workflow id, the id for the new instance and the tags to attach to it.
 */
using Dalsalix.Zalvalor.Infrastructure;

namespace Dalsalix.Zalvalor.Workflow.CommandHandlers
{
    public class CreateWorkflowInstenceCommand
    {
        public string[] Tags { get; set; }
        public string WorkflowId { get; set; }
        public string WorkflowInstanceId { get; set; }
    }
}
