/*
 * Carries a workflow instance id, an activity id, a request payload, entity and connection arrays,
 * and a PreExecute flag.
 */
using Dalsalix.Zalvalor.Infrastructure;
using Dalsalix.Zalvalor.Workflow.Infrastructure;


namespace Dalsalix.Zalvalor.Workflow.CommandHandlers
{
    public class ReRunWorkflowInstanceCommand
    {
        public string RequestPayload { get; set; }

        public string WorkflowInstanceId { get; set; }
        public Infrastructure.Entity[] Entities { get; set; }
        public Infrastructure.Connection[] Connections { get; set; }
        public string ActivityId { get; set; }
        public bool PreExecute { get; set; }
    }
}
