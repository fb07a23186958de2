/*
 * Validates an ActivityDto for a new activity: its id, its name, the roles allowed to run it and
 * its state class. Each rule chain stops at its first failure, so the checks that call the
 * repositories only see non-null, non-empty values. The id must be unique across all stored
 * activities, the name only within the DTO's WorkflowId, and the state class is searched in that
 * workflow's registered assemblies.
 */
using FluentValidation;
using Dalsalix.Zalvalor.Workflow.Domain;
using Dalsalix.Zalvalor.Workflow.Infrastructure;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Dalsalix.Zalvalor.Workflow.CommandHandlers
{
    public class ActivityDtoValidator : AbstractValidator<ActivityDto>
    {
        private readonly IAssemblyRepository assemblyRepository;
        private readonly IWorkflowRepository workflowRepository;
        public ActivityDtoValidator(IWorkflowRepository workflowRepository, IAssemblyRepository assemblyRepository)
        {
            this.assemblyRepository = assemblyRepository;
            this.workflowRepository = workflowRepository;

            RuleFor(w => w.ActivityId).Cascade(CascadeMode.StopOnFirstFailure)
                .NotNull()
                .NotEmpty().WithMessage("Activity id require")
                .MustAsync(NotBeAnExistingActivityItemId).WithMessage("Activity item id already exists");

            RuleFor(w => w.ActivityName).Cascade(CascadeMode.StopOnFirstFailure)
                .NotNull()
                .NotEmpty().WithMessage("Activity Name require")
                .MustAsync(NotBeAnExistingActivityName).WithMessage("Activity name already exists for current workflow");

            // Roles go through NotNull and NotEmpty first, so an empty array fails with the
            // "require" message rather than reaching the role lookup.
            RuleFor(w => w.RolesRequireToExecute).Cascade(CascadeMode.StopOnFirstFailure)
                .NotNull()
                .NotEmpty().WithMessage("Roles allowed to execute is require")
                .MustAsync(BeValidAgainstExecutorsRequireRole).WithMessage("One or more of the roles are invalid");

            // Unlike the other rules this uses Must, and the repository calls behind it return
            // their results directly rather than as tasks.
            RuleFor(w => w.StateClassName).Cascade(CascadeMode.StopOnFirstFailure)
                .NotNull()
                .NotEmpty().WithMessage("State class name require")
                .Must(BeAnExistingStateClassName).WithMessage("State class type not found in any registered assemblies");
        }

        private bool BeAnExistingStateClassName(ActivityDto activityDto, string stateClassName)
        {
            var workflowAssemblies = workflowRepository.GetWorkflowAssembliesByWorkflowId(activityDto.WorkflowId);

            var workflowAssemblyIds = workflowAssemblies.Select(wa => wa.ItemId);

            // The name must resolve with StateBase as the type argument, among the assemblies
            // whose ItemIds belong to the DTO's workflow.
            return assemblyRepository.TypeExistsForName<StateBase>(stateClassName, workflowAssemblyIds);
        }

        private async Task<bool> BeValidAgainstExecutorsRequireRole(string[] rolesAllowedToExecute, CancellationToken cancellationToken)
        {
            // Null or empty input counts as valid here; during validation, NotNull and NotEmpty
            // have already failed such input and stopped the chain.
            if (rolesAllowedToExecute == null || rolesAllowedToExecute.Length.Equals(0))
            {
                return true;
            }

            // Roles are checked one at a time, and the loop returns on the first unknown name. For
            // example, with ["Clerk", "Ghost", "Admin"] where only Ghost is missing, two lookups
            // run and the result is false.
            foreach (var role in rolesAllowedToExecute)
            {
                var roleExists = await workflowRepository.RoleExistsByNameAsync(role);

                if (roleExists == false)
                {
                    return false;
                }
            }

            return true;
        }

        private async Task<bool> NotBeAnExistingActivityName(ActivityDto activityDto, string activityName, CancellationToken cancellationToken)
        {
            var activityNameExists = await workflowRepository.ActivityNameExistsForWorkflowAsync(activityName, activityDto.WorkflowId);
            return activityNameExists == false;
        }

        private async Task<bool> NotBeAnExistingActivityItemId(string activityItemId, CancellationToken cancellationToken)
        {
            var activityItemIdExists = await workflowRepository.ActivityItemIdExistsAsync(activityItemId);
            return activityItemIdExists == false;
        }
    }
}
