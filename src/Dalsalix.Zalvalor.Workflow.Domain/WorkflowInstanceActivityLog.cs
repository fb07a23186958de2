/*
 * Log entry for one activity step of a workflow instance, holding the state reached, the source
 * and target activity ids, the request payload, entities, connections and data-context pairs.
 */
using MongoDB.Bson;
using MongoDB.Bson.Serialization.Attributes;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Dalsalix.AppSuite.DataDefination.Core;
using Dalsalix.Zalvalor.Workflow.Infrastructure;
using System.Collections.Generic;

namespace Dalsalix.Zalvalor.Workflow.Domain
{
    public class WorkflowInstanceActivityLog : IEntity
    {
        public string WorkflowId { get; set; }

        public string ActivityId { get; set; }

        /// <summary>
        /// Both attributes store the enum by name rather than by number. Reordering ActivityType
        /// therefore keeps old logs readable, but renaming a member does not.
        /// </summary>
        [BsonRepresentation(BsonType.String)]
        [JsonConverter(typeof(StringEnumConverter))]
        public ActivityType ActivityType { get; set; }

        public StateBase ActivityState { get; set; }

        public string WorkflowInstanceId { get; set; }

        public IEnumerable<Entity> Entities { get; set; }

        public IEnumerable<Connection> Connections { get; set; }

        public string RequestPayload { get; set; }

        public string FromActivityId { get; set; }

        public string ToActivityId { get; set; }

        public List<KeyValuePair<string, object>> DataContext { get; set; }
    }
}
