/*
 * Validates an ActivityActionDto before an action is attached to an activity, checking its id and
 * class name against stored workflow data through the two repositories given to the constructor.
 * The rules are built once in the constructor, and each chain stops at its first failure. So the
 * repository lookups only see non-null, non-empty values, and the assembly search runs only after
 * the per-activity duplicate check has passed.
 */
using FluentValidation;
using Dalsalix.Zalvalor.Workflow.Domain;
using Dalsalix.Zalvalor.Workflow.Infrastructure;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Dalsalix.Zalvalor.Workflow.CommandHandlers
{
    public class ActivityActionDtoValidator : AbstractValidator<ActivityActionDto>
    {
        private readonly IAssemblyRepository assemblyRepository;
        private readonly IWorkflowRepository workflowRepository;
        public ActivityActionDtoValidator(IWorkflowRepository workflowRepository, IAssemblyRepository assemblyRepository)
        {
            this.assemblyRepository = assemblyRepository;
            this.workflowRepository = workflowRepository;

            // The id must be new across all stored activity actions, because the repository is
            // asked about the id alone and not per activity.
            RuleFor(aa => aa.ActivityActionId).Cascade(CascadeMode.StopOnFirstFailure)
                .NotNull()
                .NotEmpty().WithMessage("Activity action id require")
                .MustAsync(NotBeAnExistingActivityActionId).WithMessage("Activity action id already exists");

            // Order matters here: a class name already used by this activity fails with the
            // duplicate message and never reaches the assembly search.
            RuleFor(w => w.ActionClassName).Cascade(CascadeMode.StopOnFirstFailure)
                .NotNull()
                .NotEmpty().WithMessage("Action class name require")
                .MustAsync(NotBeAnExistingClassNameForCurrentActivity).WithMessage("Action class name already exists for current activity")
                .MustAsync(BeAnExistingTypeInTheWorkflowAssemblies).WithMessage("Action class not found in the workflow assemblies");
        }

        private async Task<bool> BeAnExistingTypeInTheWorkflowAssemblies(
            ActivityActionDto activityActionDto,
            string actionClassName,
            CancellationToken cancellationToken)
        {
            // The DTO carries only ActivityId, so the workflow, and through it the assembly list,
            // is reached through the stored activity. An unknown activity fails the rule.
            var activityOfTheAction = await workflowRepository.GetActivityByIdAsync(activityActionDto.ActivityId);
            if (activityOfTheAction == null)
            {
                return false;
            }

            // The assembly list is fetched without awaiting and reduced to ItemIds, which limits
            // the type search to assemblies registered for that activity's workflow.
            var workflowAssemblies = workflowRepository.GetWorkflowAssembliesByWorkflowId(activityOfTheAction.WorkflowId);

            var workflowAssemblyIds = workflowAssemblies.Select(wa => wa.ItemId);

            // The name is looked up with IActivityAction as the type argument, so a class present
            // only in another workflow's assemblies falls outside workflowAssemblyIds.
            return assemblyRepository.TypeExistsForName<IActivityAction>(actionClassName, workflowAssemblyIds);
        }

        private async Task<bool> NotBeAnExistingActivityActionId(string activityActionItemId, CancellationToken cancellationToken)
        {
            var activityActionItemIdExists = await workflowRepository.ActivityActionItemIdExistsAsync(activityActionItemId);
            return activityActionItemIdExists == false;
        }

        /// <summary>
        /// Class-name uniqueness is scoped to the DTO's ActivityId, so actions of different
        /// activities may use the same class.
        /// </summary>
        private async Task<bool> NotBeAnExistingClassNameForCurrentActivity(ActivityActionDto activityAction, string className, CancellationToken cancellationToken)
        {
            var classNameAlreadyExistsForActivityId = await workflowRepository.ClassNameExistsForActivityIdAsync(activityAction.ActivityId, className);
            return classNameAlreadyExistsForActivityId == false;
        }
    }
}
