/*
 * Persisted definition of one workflow step: the workflow it belongs to, the roles or user ids
 * allowed to run it, its kind, and a state class name.
 */
using MongoDB.Bson.Serialization.Attributes;
using Dalsalix.AppSuite.DataDefination.Core;
using Dalsalix.Zalvalor.Workflow.Infrastructure;

namespace Dalsalix.Zalvalor.Workflow.Domain
{
    public class Activity : IEntity
    {
        public string WorkflowId { get; set; }
        public string ActivityName { get; set; }
        public string[] RolesRequireToExecute { get; set; }

        /// <summary>
        /// If a stored document lacks this field, it deserializes as an empty array, so the
        /// privilege check's Any() call gets an array to test.
        /// </summary>
        [BsonDefaultValue(new string[] { })]
        public string[] UserIdsRequireToExecute { get; set; }

        /// <summary>
        /// Stored in MongoDB as the enum member name rather than its number.
        /// </summary>
        [BsonRepresentation(MongoDB.Bson.BsonType.String)]
        public ActivityType ActivityType { get; set; }
        public string StateClassName { get; set; }
    }
}
