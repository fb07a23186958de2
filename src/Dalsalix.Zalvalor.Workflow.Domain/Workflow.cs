/*
 * Stored workflow definition; CreateWorkflowSchemaValidator keeps its name unique.
 */
using MongoDB.Bson.Serialization.Attributes;
using Dalsalix.AppSuite.DataDefination.Core;

namespace Dalsalix.Zalvalor.Workflow.Domain
{
    public class Workflow : IEntity
    {     
        public string WorkFlowName { get; set; }
    }
}
