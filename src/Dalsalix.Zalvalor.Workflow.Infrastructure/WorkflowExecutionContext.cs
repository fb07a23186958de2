/*
 * Per-run state handed to every activity action. Properties have private setters and are filled
 * through the Set methods, and the ones an action reads must run before it is invoked:
 * PdsActivityAction reads Entities, Connections, DataContext, WorkflowItemId,
 * WorkflowSecurityContext and WorkflowState. PdsActivityAction adds EntityDataContext entries to
 * DataContext keyed by ItemId and later finds them by type and entity name, so it carries which
 * records the run has already inserted.
 */
using System.Collections.Generic;

namespace Dalsalix.Zalvalor.Workflow.Infrastructure
{
    public class WorkflowExecutionContext
    {
        public string WorkflowId { get; private set; }
        public string WorkflowItemId { get; private set; }
        public string RequestPayload { get; private set; }
        public WorkflowState WorkflowState { get; private set; }
        /// <summary>
        /// The one property also settable directly; it holds mixed values, and only entries whose
        /// value is an EntityDataContext affect PdsActivityAction.
        /// </summary>
        public List<KeyValuePair<string, object>> DataContext { get; set; }
        public WorkflowSecurityContext WorkflowSecurityContext { get; private set; }
        public string ActivityId { get; private set; }
        public ActivityType CurrentActivityType { get; private set; }

        public void SetCurrentActivityType(ActivityType activityType) => this.CurrentActivityType = activityType;
        public void SetWorkflowId(string workflowId) => this.WorkflowId = workflowId;
        public void SetWorkflowItemId(string workflowItemId) => this.WorkflowItemId = workflowItemId;
        public void SetRequestPayload(string requestPayload) => this.RequestPayload = requestPayload;
        public void SetWorkflowState(WorkflowState workflowState) => this.WorkflowState = workflowState;
        public void SetDataContext(List<KeyValuePair<string, object>> dataContext) => this.DataContext = dataContext;
        public void SetActivityId(string activityId) => this.ActivityId = activityId;
        public void SetWorkflowSecurityContext(WorkflowSecurityContext workflowSecurityContext) => this.WorkflowSecurityContext = workflowSecurityContext;
        public IEnumerable<IActivityAction> ActivityActions { get; private set; }
        public void SetActivityActions(IEnumerable<IActivityAction> activityActions) => this.ActivityActions = activityActions;

        public IEnumerable<Entity> Entities { get; private set; }
        public IEnumerable<Connection> Connections { get; private set; }

        public void SetEntities(IEnumerable<Entity> entities) => this.Entities = entities;
        public void SetConnections(IEnumerable<Connection> connections) => this.Connections = connections;

    }
}
