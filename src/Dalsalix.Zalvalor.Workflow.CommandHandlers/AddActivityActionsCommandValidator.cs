/*
 * Checks an AddActivityActionsCommand before it is handled. The target ActivityId must be present,
 * must exist and must not be an end activity. Every action must pass the injected per-action
 * validator, and action ids must be unique. Each action's allowed state class type must fit the
 * activity's state class. The async predicates read their data through the two repositories stored
 * in the fields.
 */
using FluentValidation;
using Dalsalix.Zalvalor.Workflow.Domain;
using Dalsalix.Zalvalor.Workflow.Infrastructure;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Dalsalix.Zalvalor.Workflow.CommandHandlers
{
    public class AddActivityActionsCommandValidator : AbstractValidator<AddActivityActionsCommand>
    {
        /// <summary>
        /// Used only by the attribute check, to read each action's AllowedStateClassType value and
        /// relate it to the activity's state class within the workflow's assemblies.
        /// </summary>
        private readonly IAssemblyRepository assemblyRepository;
        private readonly IWorkflowRepository workflowRepository;

        public AddActivityActionsCommandValidator(ActivityActionDtoValidator activityActionDtoValidator,
            IWorkflowRepository workflowRepository,
            IAssemblyRepository assemblyRepository)
        {
            this.workflowRepository = workflowRepository;
            this.assemblyRepository = assemblyRepository;

            // With the class-level stop mode, each rule chain stops at its first failing check. So
            // NotBeAnEndActivity, which reads ActivityType from the fetched activity, runs only
            // after BeAnExistingActivityItemId has found the id.
            CascadeMode = CascadeMode.StopOnFirstFailure;

            RuleFor(model => model.ActivityId)
                .NotNull()
                .NotEmpty()
                    .WithMessage("Activity id require")
                .MustAsync(BeAnExistingActivityItemId)
                    .WithMessage("Activity item id does not exist")
                .MustAsync(NotBeAnEndActivity)
                    .WithMessage("Transition(s) cannot be defined for end activities");

            // Runs the injected validator on each element, with errors reported per item. The
            // collection-level rules below are separate rules and still run when an element fails.
            RuleForEach(model => model.ActivityActions).SetValidator(activityActionDtoValidator);

            RuleFor(model => model.ActivityActions)
                .Must(HaveUniqueActivityItemIds)
                    .WithMessage("Activity Action ids need to be unique across the provided collection");

            RuleFor(model => model.ActivityActions)
                .Must(HaveValidOrder)
                    .WithMessage("Activity actions must have valid orders");

            RuleFor(model => model.ActivityActions)
                .MustAsync(BeDecoratedWithAllowedStateClassTypePassingTheirActivityStateClassType)
                    .WithMessage("All the actions need to be decorated with AllowedStateClassType attribute by passing the type of their activity's state class name");
        }

        private bool HaveValidOrder(IEnumerable<ActivityActionDto> activityActions)
        {
            return true;
        }

        /// <summary>
        /// Fetches the activity again instead of reusing the existence check. It passes for every
        /// activity type except End.
        /// </summary>
        private async Task<bool> NotBeAnEndActivity(string activityId, CancellationToken cancellationToken)
        {
            var activity = await workflowRepository.GetActivityByIdAsync(activityId);

            return activity.ActivityType != ActivityType.End;
        }

        /// <summary>
        /// Looks up the activity and its workflow's assemblies from the first action's ActivityId
        /// only, so all actions are treated as belonging to that one activity. Returns false for an
        /// empty collection or an unknown activity.
        /// </summary>
        private async Task<bool> BeDecoratedWithAllowedStateClassTypePassingTheirActivityStateClassType(IEnumerable<ActivityActionDto> activityActions, CancellationToken cancellationToken)
        {
            // An empty collection fails this rule, because there is no first action to locate the
            // activity from.
            if (!activityActions.Any())
            {
                return false;
            }
            var firstActivityActionDto = activityActions.First();
            var activityOfTheActions = await workflowRepository.GetActivityByIdAsync(firstActivityActionDto.ActivityId);
            if (activityOfTheActions == null)
            {
                return false;
            }

            // Only assemblies registered for the activity's own workflow are searched when
            // resolving class names below.
            var workflowAssemblies = workflowRepository.GetWorkflowAssembliesByWorkflowId(activityOfTheActions.WorkflowId);
            var workflowAssemblyIds = workflowAssemblies.Select(wa => wa.ItemId);

            foreach (var activityActionDto in activityActions)
            {
                var actionStateClassFullName = assemblyRepository.GetAllowedStateClassTypeAttributeValueForActionClassName(activityActionDto.ActionClassName, workflowAssemblyIds);
                // The activity's state class is the same on every pass and only the action's
                // attribute value changes. The first action whose state type does not relate to it
                // ends the check with false.
                var activityStateClassFullName = activityOfTheActions.StateClassName;
                var actionAndActivityStateTypesAreParentChilds = assemblyRepository.AreParentAndChilds(actionStateClassFullName, activityStateClassFullName, workflowAssemblyIds);

                if (!actionAndActivityStateTypesAreParentChilds)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Ids are compared after lowercasing, with a null id counted as an empty string. For ids
        /// "A", "a" and null, the set is {"a", ""}, which is 2 distinct values against 3 items, so
        /// the rule fails. Two null ids also collide.
        /// </summary>
        private bool HaveUniqueActivityItemIds(IEnumerable<ActivityActionDto> activityActions)
        {
            var totalActivityActions = activityActions.Count();
            var uniqueActivityActionIds = activityActions.Select(i => (i.ActivityActionId ?? string.Empty).ToLower()).Distinct().Count();

            return totalActivityActions == uniqueActivityActionIds;
        }

        /// <summary>
        /// This is the first async check in the ActivityId chain and guards the end-activity lookup
        /// that follows it.
        /// </summary>
        private async Task<bool> BeAnExistingActivityItemId(string activityItemId, CancellationToken cancellationToken)
        {
            return await workflowRepository.ActivityItemIdExistsAsync(activityItemId);
        }
    }


}
