/*
 * Stored entity pairing an activity id with an action class name; Order holds its position, which
 * CreateActivityActions assigns.
 */
using MongoDB.Bson;
using Dalsalix.AppSuite.DataDefination.Core;

namespace Dalsalix.Zalvalor.Workflow.Domain
{
    public class ActivityAction : IEntity
    {
        public int Order { get; set; }
        
        public string ActivityId { get; set; }
        
        public string ActionClassName { get; set; }
    }
}
