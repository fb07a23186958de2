/*
 * Tenant-scoped role entity. Create fills the id, name and tenant, fixes Language to EN and leaves
 * IsDynamic false. BsonIgnoreExtraElements lets stored documents carry fields this class lacks.
 */
using MongoDB.Bson.Serialization.Attributes;
using Dalsalix.AppSuite.DataDefination.Core;

namespace Dalsalix.Zalvalor.Workflow.Domain
{
    [BsonIgnoreExtraElements]
    public class Role : IEntity
    {
        public string RoleName { get; set; }

        public bool IsDynamic { get; set; }

        public static Role Create(string roleName, string itemId, string tenantId)
        {
            return new Role
            {
                ItemId = itemId,
                Language = "EN",
                RoleName = roleName,
                TenantId = tenantId
            };
        }
    }
}
