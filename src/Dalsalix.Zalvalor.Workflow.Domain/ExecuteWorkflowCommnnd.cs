/*
 * Carries the inputs for one execution step: which workflow instance to advance, plus the request
 * payload, entities and connections that the factory copies into the execution context.
 */
using Dalsalix.Zalvalor.Workflow.Infrastructure;

namespace Dalsalix.Zalvalor.Workflow.Domain
{
    public class ExecuteWorkflowCommnnd
    {
        public string WorkflowInstenceId { get; set; }
        public string RequestPayload { get; set; }
        public Entity[] Entities { get; set; }
        public Connection[] Connections { get; set; }
    }
}
