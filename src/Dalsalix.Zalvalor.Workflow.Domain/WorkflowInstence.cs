/*
 * State of one running workflow: its workflow id, the current StateBase and activity id read by
 * ExecuteWorkflowCommnndValidator, and a list of key/value data.
 */
using Dalsalix.AppSuite.DataDefination.Core;
using Newtonsoft.Json;
using System.Collections.Generic;
using MongoDB.Bson.Serialization.Attributes;
using Dalsalix.Zalvalor.Workflow.Infrastructure;

namespace Dalsalix.Zalvalor.Workflow.Domain
{
    public class WorkflowInstence : IEntity
    {
        public string WorkflowId { get; set; }
        public StateBase CurrentState { get; set; }
        public string CurrentActivityId { get; set; }

        public List<KeyValuePair<string, object>> DataContext { get; set; }
        public string[] RolesAllowedToExecute { get; set; }

        /// <summary>
        /// If a stored document lacks this field, it deserializes as an empty array rather than
        /// null.
        /// </summary>
        [BsonDefaultValue(new string[] { })]
        public string[] UserIdsRequireToExecute { get; set; }

        /// <summary>
        /// Written as the enum member name both in MongoDB and in JSON output, instead of as its
        /// number.
        /// </summary>
        [BsonRepresentation(MongoDB.Bson.BsonType.String)]
        [JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
        public ActivityType ActivityType { get; set; }
    }
}
