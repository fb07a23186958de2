/*
 * Carries instance security entries to remove. The constructor sets an empty array, so an unset
 * command holds no entries rather than null.
 */
using Dalsalix.Zalvalor.Workflow.Domain;

namespace Dalsalix.Zalvalor.Workflow.CommandHandlers
{
    public class RemoveInstanceSecurityCommand
    {
        public RemoveInstanceSecurityCommand()
        {
            this.WorkflowInstanceSecurities = new WorkflowInstanceSecurity[] { };
        }

        public WorkflowInstanceSecurity[] WorkflowInstanceSecurities { get; set; }
    }
}
