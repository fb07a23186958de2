/*
 * Defines the request for adding several activities to one workflow. The command holds the
 * workflow id once, and SetWorkflowId copies it onto every activity entry so that later validation
 * and mapping see it on each item.
 */
using System.Collections.Generic;


namespace Dalsalix.Zalvalor.Workflow.CommandHandlers
{
    public class AddActivitiesCommand
    {
        public string WorkflowId { get; set; }
        public IEnumerable<ActivityDto> Activities { get; set; }

        public void SetWorkflowId()
        {
            foreach (var activity in Activities)
            {
                activity.WorkflowId = WorkflowId;
            }
        }
    }

    public class ActivityDto
    {
        public string WorkflowId { get; set; }
        public string ActivityId { get; set; }
        public string ActivityName { get; set; }
        public string[] RolesRequireToExecute { get; set; }
        public string[] UserIdsRequireToExecute { get; set; }
        public string[] Tags { get; set; }
        public string StateClassName { get; set; }
        /// <summary>
        /// Reads and writes the activity type in JSON as its enum member name rather than its
        /// number.
        /// </summary>
        [Newtonsoft.Json.JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
        public Infrastructure.ActivityType ActivityType { get; set; }
    }
}
