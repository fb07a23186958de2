/*
 * Carries instance security entries to add. The constructor starts from an empty array, so an
 * unset command holds none rather than null.
 */
using Dalsalix.Zalvalor.Workflow.Domain;

namespace Dalsalix.Zalvalor.Workflow.CommandHandlers
{
    public class AddInstanceSecurityCommand
    {
        public AddInstanceSecurityCommand()
        {
            this.WorkflowInstanceSecurities = new WorkflowInstanceSecurity[] { };
        }

        public WorkflowInstanceSecurity[] WorkflowInstanceSecurities { get; set; }
    }
}
