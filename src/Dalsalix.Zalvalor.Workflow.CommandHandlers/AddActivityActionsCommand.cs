/*
 * Defines the request for attaching action classes to one activity. SetActivityId copies the
 * command's ActivityId onto each action entry, and an empty list leaves nothing to update.
 */
using System.Collections.Generic;

namespace Dalsalix.Zalvalor.Workflow.CommandHandlers
{
    public class AddActivityActionsCommand
    {
        public string ActivityId { get; set; }
        public IEnumerable<ActivityActionDto> ActivityActions { get; set; }

        public void SetActivityId()
        {
            foreach (var activityAction in ActivityActions)
            {
                activityAction.ActivityId = ActivityId;
            }
        }
    }

    public class ActivityActionDto
    {
        public string ActivityId { get; set; }
        public string ActionClassName { get; set; }
        public string ActivityActionId { get; set; }
    }
}
