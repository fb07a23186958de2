/*
 * Validates an ActivityTransitionDto. The transition id must be new, and both the source and the
 * target activity ids must already be stored. The two endpoints share one existence check, so each
 * is looked up on its own by id.
 */
using FluentValidation;
using Dalsalix.Zalvalor.Workflow.Domain;
using System.Threading;
using System.Threading.Tasks;

namespace Dalsalix.Zalvalor.Workflow.CommandHandlers
{
    public class ActivityTransitionDtoValidator : AbstractValidator<ActivityTransitionDto>
    {
        private readonly IAssemblyRepository assemblyRepository;
        private readonly IWorkflowRepository workflowRepository;
        public ActivityTransitionDtoValidator(IWorkflowRepository workflowRepository, IAssemblyRepository assemblyRepository)
        {
            this.assemblyRepository = assemblyRepository;
            this.workflowRepository = workflowRepository;

            RuleFor(w => w.ActivityTransitionId)
                .NotNull()
                .NotEmpty().WithMessage("Activity transition id require")
                .MustAsync(NotBeAnExistingActivityTransitionId).WithMessage("Activity transition id already exists");

            RuleFor(w => w.FromActivityId)
                .NotNull()
                .NotEmpty().WithMessage("From activity id require")
                .MustAsync(BeAnExistingActivityItemId).WithMessage("From activity id does not exist");

            RuleFor(w => w.ToActivityId)
                .NotNull()
                .NotEmpty().WithMessage("To activity id require")
                .MustAsync(BeAnExistingActivityItemId).WithMessage("To activity id does not exist");
        }

        /// <summary>
        /// Inverts the repository answer, so true means the transition id is still free.
        /// </summary>
        private async Task<bool> NotBeAnExistingActivityTransitionId(string activityTransitionId, CancellationToken cancellationToken)
        {
            var activityTransitionIdExists = await workflowRepository.ActivityTransitionIdExistsAsync(activityTransitionId);
            return activityTransitionIdExists == false;
        }

        /// <summary>
        /// Used for both FromActivityId and ToActivityId. It passes the repository result straight
        /// through, so any stored activity id is accepted whatever its workflow, since only the id
        /// is sent.
        /// </summary>
        private async Task<bool> BeAnExistingActivityItemId(string activityId, CancellationToken cancellationToken)
        {
            return await workflowRepository.ActivityItemIdExistsAsync(activityId);
        }
    }
}
