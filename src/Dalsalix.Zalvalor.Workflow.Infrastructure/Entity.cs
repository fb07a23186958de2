/*
 * One record to write: its entity name and JSON body.
 */
namespace Dalsalix.Zalvalor.Workflow.Infrastructure
{
    public class Entity
    {
        public string EntityName { get; set; }
        public string JsonString { get; set; }
    }
}
