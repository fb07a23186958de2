/*
 * Turns a workflow's stored permission into concrete role names and user ids for the current
 * caller. The placeholder "owner" in either list is replaced by the caller's own roles or user id,
 * taken from the WorkflowSecurityContext given at construction. Lists that don't contain it pass
 * through unchanged.
 */
using System.Linq;
using Dalsalix.Zalvalor.Workflow.Infrastructure;

namespace Dalsalix.Zalvalor.Workflow.Domain
{
    public class PermissionInterprator
    {
        public const string OwnerName = "owner";
        public const string AnonymousRoleName = "anonymous";
        private readonly WorkflowSecurityContext workflowSecurityContext;

        public PermissionInterprator(WorkflowSecurityContext workflowSecurityContext)
        {
            this.workflowSecurityContext = workflowSecurityContext;
        }

        public string[] InterprateRoles(WorkflowInstancePermission permission)
        {
            if (permission is null)
                return new string[0];

            if (permission.RoleExecutors is null || permission.RoleExecutors.Length.Equals(0))
                return new string[0];
            
            // Without the owner token the stored array itself is returned, not a copy, and the
            // token check is case-sensitive.
            if (!permission.RoleExecutors.Contains(OwnerName))
                return permission.RoleExecutors;

            // Example: executors {owner, admin} with caller roles {anonymous, editor, admin} give
            // {admin, editor}. Except and Union also drop duplicates.
            var roles = workflowSecurityContext.Roles.Except(new[] {AnonymousRoleName});

            var appliedRoles = permission.RoleExecutors.Except(new[] { OwnerName }).Union(roles);
            return appliedRoles.ToArray();
        }
        
        public string[] InterprateUserIds(WorkflowInstancePermission permission)
        {
            if (permission is null)
                return new string[0];

            if (permission.UserExecutors is null || permission.UserExecutors.Length.Equals(0))
                return new string[0];
            
            if (!permission.UserExecutors.Contains(OwnerName))
                return permission.UserExecutors;

            // Example: executors {owner, u1} for caller u7 give {u1, u7}.
            var userId = workflowSecurityContext.UserId;
            var applicableUsers = permission.UserExecutors.Except(new[] { OwnerName }).Union(new[] { userId });
            return applicableUsers.ToArray();
        }

    }
}
