/*
 * Role and user executor lists for one workflow instance.
 */
namespace Dalsalix.Zalvalor.Workflow.Domain
{
    public class WorkflowInstanceSecurity
    {
        /// <summary>
        /// Starting both arrays empty means readers need no null checks.
        /// </summary>
        public WorkflowInstanceSecurity()
        {
            RoleExecutors = new string[] { };
            UserExecutors = new string[] { };
        }

        public string WorkflowInstanceId { get; set; }

        public string[] RoleExecutors { get; set; }

        public string[] UserExecutors { get; set; }
    }
}
