/*
 * Links two activities of one workflow by their ids and carries a StateBase for that link.
 */
using Dalsalix.AppSuite.DataDefination.Core;
using Dalsalix.Zalvalor.Workflow.Infrastructure;

namespace Dalsalix.Zalvalor.Workflow.Domain
{
    public class ActivityTransition : IEntity
    {
        public string WorkflowId { get; set; }
        public string FromActivityId { get; set; }
        public string ToActivityId { get; set; }
        public StateBase State { get; set; }
    }
}
