/*
 * Defines a request for adding transitions that leave one activity of a workflow. The command
 * carries the shared workflow id and the source activity id, and its two setters copy each of them
 * onto every transition entry.
 */
using Dalsalix.Zalvalor.Infrastructure;
using System.Collections.Generic;

namespace Dalsalix.Zalvalor.Workflow.CommandHandlers
{
    public class AddActivityTransitionsCommand
    {
        public string WorkflowId { get; set; }
        public string FromActivityId { get; set; }
        public IEnumerable<ActivityTransitionDto> ActivityTransitions { get; set; }

        public void SetWorkflowId()
        {
            foreach (var activityTransition in ActivityTransitions)
            {
                activityTransition.WorkflowId = WorkflowId;
            }
        }

        public void SetFromActivityId()
        {
            foreach (var activityTransition in ActivityTransitions)
            {
                activityTransition.FromActivityId = FromActivityId;
            }
        }
    }

    public class ActivityTransitionDto
    {
        public string ActivityTransitionId { get; set; }
        /// <summary>
        /// This is kept as a plain string here. The handler wraps it in a StateBase when it builds
        /// the domain transition.
        /// </summary>
        public string State { get; set; }
        public string WorkflowId { get; set; }
        public string ToActivityId { get; set; }
        public string FromActivityId { get; set; }
    }
}
