/*
 * Named workflow state whose Value is stored upper-cased, so "success" and "SUCCESS" become equal;
 * WorkflowState matches states by Value. BsonConstructor rebuilds it from Value when read from
 * MongoDB.
 */
using MongoDB.Bson.Serialization.Attributes;

namespace Dalsalix.Zalvalor.Workflow.Infrastructure
{
    public class StateBase
    {
        private readonly string stateName;

        public StateBase()
        {
        }

        [BsonConstructor(nameof(Value))]
        public StateBase(string stateName)
        {
            this.stateName = stateName.ToUpper();
        }

        [BsonElement]
        public string Value => this.stateName;

        public static readonly StateBase Failed = new StateBase("FAILED");
        public static readonly StateBase Success = new StateBase("SUCCESS");
    }
}
