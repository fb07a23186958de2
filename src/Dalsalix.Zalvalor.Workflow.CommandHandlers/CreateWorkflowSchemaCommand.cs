/*
 * Carries the id, name and tags for a new workflow schema.
 */
namespace Dalsalix.Zalvalor.Workflow.CommandHandlers
{
    public class CreateWorkflowSchemaCommand
    {
        public string WorkflowId { get; set; }
        public string WorkFlowName { get; set; }
        public string[] Tags { get; set; }
    }
}
