/*
 * Records an entity inserted during a run; finding one by EntityName selects update over insert.
 */
namespace Dalsalix.Zalvalor.Workflow.Infrastructure
{
    public class EntityDataContext
    {
        public string EntityName { get; set; }
        public string ItemId { get; set; }
        public string[] Tags { get; set; }
        public string Language { get; set; }
    }
}
