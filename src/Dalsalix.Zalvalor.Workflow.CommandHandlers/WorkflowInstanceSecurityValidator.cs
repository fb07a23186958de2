/*
 * Validates a request to attach security, meaning role executors and user executors, to a workflow
 * instance. Every check asks the workflow repository: the instance id is present and exists, every
 * named role and user exists, and the current user from WorkflowSecurityContext is linked to the
 * instance by user id or by a shared role. The rules are declared in the constructor and run
 * through FluentValidation, and each failing rule adds its own message.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using FluentValidation;
using Dalsalix.Zalvalor.Workflow.Domain;
using Dalsalix.Zalvalor.Workflow.Infrastructure;

namespace Dalsalix.Zalvalor.Workflow.CommandHandlers
{
    public class WorkflowInstanceSecurityValidator : AbstractValidator<WorkflowInstanceSecurity>
    {
        private readonly IAssemblyRepository assemblyRepository;
        private readonly IWorkflowRepository workflowRepository;
        private readonly WorkflowSecurityContext workflowSecurityContext;

        public WorkflowInstanceSecurityValidator(IWorkflowRepository workflowRepository, IAssemblyRepository assemblyRepository, WorkflowSecurityContext workflowSecurityContext)
        {
            this.assemblyRepository = assemblyRepository;
            this.workflowRepository = workflowRepository;
            this.workflowSecurityContext = workflowSecurityContext;

            // StopOnFirstFailure ends the chain at the first failing check, so a null or empty id
            // never reaches the existence lookup; the first WithMessage attaches only to NotEmpty,
            // so NotNull reports the library's default message.
            RuleFor(w => w.WorkflowInstanceId)
                .Cascade(CascadeMode.StopOnFirstFailure)
                .NotNull()
                .NotEmpty()
                .WithMessage("Workflow instance id require")
                .MustAsync(BeAnExistingWorkflowInstanceId)
                .WithMessage("Workflow instance id does not exist");

            // A null or empty array passes; see BeValidRoleExecutors.
            RuleFor(w => w.RoleExecutors)
                .MustAsync(BeValidRoleExecutors)
                .WithMessage("One or more of the roles are invalid");

            RuleFor(w => w.UserExecutors)
                .MustAsync(BeValidUserExecutors)
                .WithMessage("One or more of the users are invalid");

            // This rule sits apart from the existence rule, so it still runs, and fails, when the
            // id is missing or unknown.
            RuleFor(w => w.WorkflowInstanceId)
                .MustAsync(HavePreviledgeToAddInstanceSecurity)
                .WithMessage("Current user is not allowed to add security to this workflow instance");
        }
        
        /// <summary>
        /// A missing instance yields false, so an unknown id also fails this rule.
        /// </summary>
        private async Task<bool> HavePreviledgeToAddInstanceSecurity(string workflowInstanceId, CancellationToken cancellationToken)
        {
            var workflowInstance = await workflowRepository.GetWorkflowInstenceByIdAsync(workflowInstanceId);
            if (workflowInstance == null)
            {
                return false;
            }
            // Either match is enough. For example, if the instance's allowed roles are {"A","B"}
            // and the context's roles are {"B"}, this is true even when the user id is not listed.
            var allowedToAddInstanceSecurity = workflowInstance.UserIdsRequireToExecute.Contains(workflowSecurityContext.UserId) ||
                                                workflowInstance.RolesAllowedToExecute.Any(x => workflowSecurityContext.Roles.Contains(x));
            return allowedToAddInstanceSecurity; 
        }

        /// <summary>
        /// Passes the repository task straight through; the cancellation token is not forwarded.
        /// </summary>
        private Task<bool> BeAnExistingWorkflowInstanceId(string workflowInstenceId, CancellationToken cancellationToken)
        {
            return workflowRepository.WorkflowInstenceExistsAsync(workflowInstenceId);
        }

        /// <summary>
        /// Checks roles in array order with one repository call per entry and returns false at the
        /// first unknown name, so later entries are not looked up; a duplicate name is looked up
        /// again.
        /// </summary>
        private async Task<bool> BeValidRoleExecutors(string[] roleExecutors, CancellationToken cancellationToken)
        {
            if (roleExecutors == null || roleExecutors.Length.Equals(0))
            {
                return true;
            }
            foreach (var role in roleExecutors)
            {
                var roleExists = await workflowRepository.RoleExistsByNameAsync(role);
                if (!roleExists)
                {
                    return false;
                }
            }

            return true;
        }
        
        /// <summary>
        /// Applies the same rules as the role check, but looks each entry up as a user id.
        /// </summary>
        private async Task<bool> BeValidUserExecutors(string[] userExecutors, CancellationToken cancellationToken)
        {
            if (userExecutors == null || userExecutors.Length.Equals(0))
            {
                return true;
            }
            foreach (var userId in userExecutors)
            {
                var userExists = await workflowRepository.UserExistsAsync(userId);
                if (!userExists)
                {
                    return false;
                }
            }
            return true;
        }
    }
}
