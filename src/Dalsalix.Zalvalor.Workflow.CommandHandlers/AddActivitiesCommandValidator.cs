/*
 * Validates an AddActivitiesCommand as a whole: the target workflow must exist, each activity must
 * pass ActivityDtoValidator, and the collection must meet batch-wide rules. The class-level
 * cascade mode makes every rule chain here stop at its first failure. The batch rules cover what
 * the per-item checks cannot see, such as duplicates between activities of the same command, which
 * are not stored yet.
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
    public class AddActivitiesCommandValidator : AbstractValidator<AddActivitiesCommand>
    {
        private readonly IWorkflowRepository workflowRepository;
        public AddActivitiesCommandValidator(ActivityDtoValidator activityDtoValidator, IWorkflowRepository workflowRepository)
        {
            this.workflowRepository = workflowRepository;
            CascadeMode = CascadeMode.StopOnFirstFailure;

            RuleFor(model => model.WorkflowId)
                .NotNull()
                .NotEmpty().WithMessage("Workflow id require")
                .MustAsync(BeAnExistingWorkflowItemId).WithMessage("Workflow item id does not exist");

            // Each element is validated by the injected ActivityDtoValidator, which checks ids and
            // names against stored data only.
            RuleForEach(model => model.Activities).SetValidator(activityDtoValidator);

            // These checks run in this order and stop at the first failure, so an empty collection
            // fails the single-Start rule first.
            RuleFor(model => model.Activities).Cascade(CascadeMode.StopOnFirstFailure)
                .Must(NeedOnlyOneActivityToBeSetAsStart).WithMessage("Only one activity is required to be set to ActivityType=ActivityType.Start")
                .Must(NeedOneOrMoreActivitiesToBeSetAsEnd).WithMessage("One or more activities is required to be set to ActivityType=ActivityType.End")
                .Must(HaveUniqueActivityItemIds).WithMessage("Activity ids need to be unique across the provided collection")
                .Must(HaveUniqueActivityNames).WithMessage("Activity names need to be unique across the provided collection");
        }

        private async Task<bool> BeAnExistingWorkflowItemId(string workflowId, CancellationToken cancellationToken)
        {
            return await workflowRepository.WorkflowItemIdExistsAsync(workflowId);
        }

        private bool HaveUniqueActivityItemIds(IEnumerable<ActivityDto> activityDtos)
        {
            var totalActivities = activityDtos.Count();
            // Ids are lower-cased and null becomes empty, so "A1" and "a1", or two null ids, count
            // as one key. With three activities and only two distinct keys, the counts differ and
            // the rule fails.
            var uniqueActivityItemIds = activityDtos.Select(i => (i.ActivityId ?? string.Empty).ToLower()).Distinct().Count();

            return totalActivities == uniqueActivityItemIds;
        }

        private bool HaveUniqueActivityNames(IEnumerable<ActivityDto> activityDtos)
        {
            var totalActivities = activityDtos.Count();
            var uniqueActivityNames = activityDtos.Select(i => (i.ActivityName ?? string.Empty).ToLower()).Distinct().Count();

            return totalActivities == uniqueActivityNames;
        }

        private bool NeedOnlyOneActivityToBeSetAsStart(IEnumerable<ActivityDto> activityDtos)
        {
            // Exactly one Start is required, so zero Start activities or two both fail.
            return activityDtos.Count(a => a.ActivityType == ActivityType.Start).Equals(1);
        }

        private bool NeedOneOrMoreActivitiesToBeSetAsEnd(IEnumerable<ActivityDto> activityDtos)
        {
            return activityDtos.Count(a => a.ActivityType == ActivityType.End) >= 1;
        }
    }
}
