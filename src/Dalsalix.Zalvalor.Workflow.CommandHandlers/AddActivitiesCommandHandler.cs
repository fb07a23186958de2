/*
 * Adds a batch of activities to a workflow. HandleAsync first stamps the command's workflow id
 * onto each entry and then validates the whole command. It maps every entry to a domain Activity
 * carrying the caller's user and tenant from the security context, and hands the batch to the
 * activity domain service. A validation failure returns a response built from the validation
 * result. A false result from the service becomes an error on the returned response.
 */
using FluentValidation;
using FluentValidation.Results;
using Dalsalix.AppSuite.DataDefination.Core;
using Dalsalix.Zalvalor.Infrastructure;
using Dalsalix.Zalvalor.Workflow.Domain;
using Dalsalix.Zalvalor.Workflow.Infrastructure;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace Dalsalix.Zalvalor.Workflow.CommandHandlers
{
    public class AddActivitiesCommandHandler : ICommandHandler<AddActivitiesCommand, CommandResponse>
    {
        private readonly ActivityDomainService activityDomainService;
        private readonly WorkflowSecurityContext workflowSecurityContext;
        private readonly AddActivitiesCommandValidator addActivitiesCommandValidator;
        public AddActivitiesCommandHandler(ActivityDomainService activityDomainService, WorkflowSecurityContext workflowSecurityContext, AddActivitiesCommandValidator addActivitiesCommandValidator)
        {
            this.activityDomainService = activityDomainService;
            this.workflowSecurityContext = workflowSecurityContext;
            this.addActivitiesCommandValidator = addActivitiesCommandValidator;
        }

        public async Task<CommandResponse> HandleAsync(AddActivitiesCommand command)
        {
            var response = new CommandResponse();
            // This must run before validation. It mutates the caller's own entries, and it throws
            // if Activities is null.
            command.SetWorkflowId();
            var validationResult = await addActivitiesCommandValidator.ValidateAsync(command);
            if (!validationResult.IsValid)
            {
                return new CommandResponse(validationResult);
            }

            // The projection is deferred, so the Activity objects and their timestamps are
            // produced only when CreateActivities enumerates the sequence. Missing role and user
            // id arrays become empty arrays, while Tags pass through unchanged.
            var activities = command.Activities.Select(act => new Activity()
            {
                ActivityName = act.ActivityName,
                CreateDate = System.DateTime.UtcNow,
                CreatedBy = workflowSecurityContext.UserId,
                ItemId = act.ActivityId,
                LastUpdateDate = System.DateTime.UtcNow,
                LastUpdatedBy = workflowSecurityContext.UserId,
                RolesRequireToExecute = act.RolesRequireToExecute ?? new string[0],
                UserIdsRequireToExecute = act.UserIdsRequireToExecute ?? new string[0],
                Tags = act.Tags,
                TenantId = workflowSecurityContext.TenantId,
                WorkflowId = command.WorkflowId,
                ActivityType = act.ActivityType,
                StateClassName = act.StateClassName
            });

            var activitiesCreated = await activityDomainService.CreateActivities(activities);

            if (!activitiesCreated)
            {
                response.SetError("Activities", "Error creating activities");
            }
            return response;

        }

        public CommandResponse Handle(AddActivitiesCommand command)
        {
            throw new NotImplementedException();
        }
    }
}
