/*
 * Adds action classes to an activity. HandleAsync copies the command's activity id onto each entry
 * and validates the command. On success it maps each entry to a domain ActivityAction stamped with
 * the caller's user and tenant, then passes the batch to the action domain service. Invalid input
 * returns a response that wraps the validation result. A false result from the service adds an
 * "Actions" error to an otherwise empty response.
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
    public class AddActivityActionsCommandHandler : ICommandHandler<AddActivityActionsCommand, CommandResponse>
    {

        private readonly WorkflowSecurityContext workflowSecurityContext;
        private readonly ActivityActionDomainService activityActionDomainService;
        private readonly AddActivityActionsCommandValidator addActivityActionsCommandValidator;

        public AddActivityActionsCommandHandler(WorkflowSecurityContext workflowSecurityContext, ActivityActionDomainService activityActionDomainService, AddActivityActionsCommandValidator addActivityActionsCommandValidator)
        {
            this.workflowSecurityContext = workflowSecurityContext;
            this.activityActionDomainService = activityActionDomainService;
            this.addActivityActionsCommandValidator = addActivityActionsCommandValidator;
        }
        public async Task<CommandResponse> HandleAsync(AddActivityActionsCommand command)
        {
            var response = new CommandResponse();
            // This runs ahead of validation so that each entry's activity id is already filled in.
            // A null ActivityActions collection throws here.
            command.SetActivityId();

            var addActivityActionValidationResult = await addActivityActionsCommandValidator.ValidateAsync(command);

            if (!addActivityActionValidationResult.IsValid)
            {
                return new CommandResponse(addActivityActionValidationResult);
            }

            // The LINQ projection is deferred: the ActivityAction objects and their UtcNow
            // timestamps are created only when CreateActivityActions enumerates the sequence. Each
            // entry's ActivityId is the command-level value copied above.
            var activityActions = command.ActivityActions.Select(aa => new ActivityAction()
            {
                CreateDate = System.DateTime.UtcNow,
                CreatedBy = workflowSecurityContext.UserId,
                ItemId = aa.ActivityActionId,
                LastUpdateDate = System.DateTime.UtcNow,
                LastUpdatedBy = workflowSecurityContext.UserId,
                TenantId = workflowSecurityContext.TenantId,
                ActivityId = aa.ActivityId,
                ActionClassName = aa.ActionClassName
            });

            var activityActionCreated = await activityActionDomainService.CreateActivityActions(activityActions);

            if (!activityActionCreated)
            {
                response.SetError("Actions", "Error creating activity actions");
            }
            return response;
        }

        public CommandResponse Handle(AddActivityActionsCommand command)
        {
            throw new System.NotImplementedException();
        }

    }
}
