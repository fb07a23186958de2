/*
 * Adds outgoing transitions for one activity. HandleAsync pushes the command's workflow id and
 * source activity id down to every entry and validates the command. It then maps each entry to a
 * domain ActivityTransition stamped with the caller's user and tenant, and stores the batch
 * through the transition domain service. A failed validation returns its result as the response. A
 * false service result adds an "Activity Transitions" error.
 */
using FluentValidation;
using FluentValidation.Results;
using Dalsalix.AppSuite.DataDefination.Core;
using Dalsalix.Zalvalor.Infrastructure;
using Dalsalix.Zalvalor.Workflow.Domain;
using Dalsalix.Zalvalor.Workflow.Infrastructure;
using System.Linq;
using System.Threading.Tasks;

namespace Dalsalix.Zalvalor.Workflow.CommandHandlers
{
    public class AddActivityTransitionsCommandHandler : ICommandHandler<AddActivityTransitionsCommand, CommandResponse>
    {
        private readonly WorkflowSecurityContext workflowSecurityContext;
        private readonly ActivityTransitionDomainService activityTransitionDomainService;
        private readonly AddActivityTransitionsCommandValidator addActivityTransitionsCommandValidator;

        public AddActivityTransitionsCommandHandler(WorkflowSecurityContext workflowSecurityContext, ActivityTransitionDomainService activityTransitionDomainService, AddActivityTransitionsCommandValidator addActivityTransitionsCommandValidator)
        {
            this.workflowSecurityContext = workflowSecurityContext;
            this.activityTransitionDomainService = activityTransitionDomainService;
            this.addActivityTransitionsCommandValidator = addActivityTransitionsCommandValidator;
        }

        public async Task<CommandResponse> HandleAsync(AddActivityTransitionsCommand command)
        {
            var response = new CommandResponse();

            // Both setters must run before validation so the validator sees the shared ids on each
            // entry. Their order relative to each other does not matter, because they write
            // different fields.
            command.SetWorkflowId();
            command.SetFromActivityId();

            var validationResult = await addActivityTransitionsCommandValidator.ValidateAsync(command);

            if (!validationResult.IsValid)
            {
                return new CommandResponse(validationResult);
            }

            // The mapping is lazy, so the objects and timestamps are built when
            // CreateActivityTransitions enumerates it. Each entry's State string becomes a new
            // StateBase, and CreateDate and LastUpdateDate come from two separate UtcNow reads.
            var activityTransitions = command.ActivityTransitions.Select(at => new ActivityTransition()
            {
                CreateDate = System.DateTime.UtcNow,
                CreatedBy = workflowSecurityContext.UserId,
                LastUpdateDate = System.DateTime.UtcNow,
                LastUpdatedBy = workflowSecurityContext.UserId,
                TenantId = workflowSecurityContext.TenantId,
                FromActivityId = at.FromActivityId,
                State = new StateBase(at.State),
                ItemId = at.ActivityTransitionId,
                ToActivityId = at.ToActivityId,
                WorkflowId = at.WorkflowId
            });

            var activityTransitionsCreated = await activityTransitionDomainService.CreateActivityTransitions(activityTransitions);

            if (!activityTransitionsCreated)
            {
                response.SetError("Activity Transitions", "Error creating activity transitions");
            }
            return response;
        }

        public CommandResponse Handle(AddActivityTransitionsCommand command)
        {
            throw new System.NotImplementedException();
        }
    }
}
