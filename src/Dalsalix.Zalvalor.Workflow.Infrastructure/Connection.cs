/*
 * Describes one parent-child link between two stored records. PdsActivityAction turns each into a
 * ConnectCommand, taking TenantId from the security context rather than from this object.
 */
namespace Dalsalix.Zalvalor.Workflow.Infrastructure
{
    public class Connection
    {
        public string ChildEntityID { get; set; }
        public string ChildEntityName { get; set; }
        public string[] EmbededInfo { get; set; }
        public string ItemId { get; set; }
        public string ParentEntityID { get; set; }
        public string ParentEntityName { get; set; }
        public string[] Tags { get; set; }
        public string TenantId { get; set; }
    }
}
