/*
 * Per-workflow executor lists. Either array may be null, which PermissionInterprator treats as
 * empty.
 */
using Dalsalix.AppSuite.DataDefination.Core;

namespace Dalsalix.Zalvalor.Workflow.Domain
{
    public class WorkflowInstancePermission : IEntity
    {
        public string WorkflowId { get; set; }

        public string[] RoleExecutors { get; set; }

        public string[] UserExecutors { get; set; }
    }
}
