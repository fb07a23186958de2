/*
 * Checks an AddActivityTransitionsCommand. The workflow id must be present and exist, and each
 * transition must pass the injected per-transition validator. Transition ids must be unique, and
 * together the transitions must cover every state of the source activity's state class. No stop
 * mode is set, so the existence lookup on WorkflowId runs even when the id is null or empty.
 */
using FluentValidation;
using Dalsalix.Zalvalor.Workflow.Domain;
using Dalsalix.Zalvalor.Workflow.Infrastructure;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Dalsalix.Zalvalor.Workflow.CommandHandlers
{
    public class AddActivityTransitionsCommandValidator : AbstractValidator<AddActivityTransitionsCommand>
    {
        private readonly IAssemblyRepository assemblyRepository;
        private readonly IWorkflowRepository workflowRepository;

        public AddActivityTransitionsCommandValidator(ActivityTransitionDtoValidator activityTransitionDtoValidator,
            IWorkflowRepository workflowRepository,
            IAssemblyRepository assemblyRepository)
        {
            this.workflowRepository = workflowRepository;
            this.assemblyRepository = assemblyRepository;


            RuleFor(model => model.WorkflowId)
                .NotNull()
                .NotEmpty()
                    .WithMessage("Workflow id require")
                .MustAsync(BeAnExistingWorkflowItemId)
                    .WithMessage("Workflow id does not exist");

            RuleForEach(model => model.ActivityTransitions).SetValidator(activityTransitionDtoValidator);

            RuleFor(model => model.ActivityTransitions)
                .Must(HaveUniqueActivityItemIds)
                    .WithMessage("Activity transition ids need to be unique across the provided collection");

            RuleFor(model => model.ActivityTransitions)
                .MustAsync(HaveTransitionsForAllTheActivityStates)
                    .WithMessage("Collection must have transitions for all the activity states");
        }

        /// <summary>
        /// Takes the source activity and workflow from the first transition only. It then requires
        /// every state value of that activity's state class to match at least one transition's
        /// State, ignoring case. Extra transitions do not fail it. For example, states Approved and
        /// Rejected with transitions "approved" and "REJECTED" pass, and dropping either one fails.
        /// An empty collection fails.
        /// </summary>
        private async Task<bool> HaveTransitionsForAllTheActivityStates(IEnumerable<ActivityTransitionDto> activityTransitions, CancellationToken cancellationToken)
        {
            if (!activityTransitions.Any())
            {
                return false;
            }
            var firstActivityTransitionDto = activityTransitions.First();
            var fromActivity = await workflowRepository.GetActivityByIdAsync(firstActivityTransitionDto.FromActivityId);

            // The workflow id comes from the first transition's DTO, not from the command's
            // WorkflowId property.
            var workflowAssemblies = workflowRepository.GetWorkflowAssembliesByWorkflowId(firstActivityTransitionDto.WorkflowId);
            var workflowAssemblyIds = workflowAssemblies.Select(wa => wa.ItemId);
            var activityStates = assemblyRepository.GetStatesForClass(fromActivity.StateClassName, workflowAssemblyIds);

            foreach (var activityState in activityStates)
            {
                var stateExists = activityTransitions.Any(at => at.State.Equals(activityState.Value, StringComparison.InvariantCultureIgnoreCase));
                if (!stateExists)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// This is the same rule as for actions: ids are lowercased and null is treated as empty,
        /// so "T1" and "t1" count as duplicates.
        /// </summary>
        private bool HaveUniqueActivityItemIds(IEnumerable<ActivityTransitionDto> activityTransitions)
        {
            var totalActivityTransitions = activityTransitions.Count();
            var uniqueActivityTransitionIds = activityTransitions.Select(i => (i.ActivityTransitionId ?? string.Empty).ToLower()).Distinct().Count();

            return totalActivityTransitions == uniqueActivityTransitionIds;
        }

        /// <summary>
        /// The existence lookup is delegated to the repository, and the rule fails when no workflow
        /// has this item id.
        /// </summary>
        private async Task<bool> BeAnExistingWorkflowItemId(string workflowItemId, CancellationToken cancellationToken)
        {
            return await workflowRepository.WorkflowItemIdExistsAsync(workflowItemId);
        }
    }


}
