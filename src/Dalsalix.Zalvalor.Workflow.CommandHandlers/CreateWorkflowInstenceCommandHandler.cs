/*
 * Starts a new instance of a workflow. HandleAsync builds the instance entity from the command and
 * the caller's security context, then validates that entity. It asks the instance domain service
 * to set the startup activity, and only after that does it store the instance. A validation
 * failure or a failed startup step ends the flow early with an error. A failed store still returns
 * the instance's workflow id, state and activity alongside the error.
 */
using FluentValidation;
using FluentValidation.Results;
using Dalsalix.AppSuite.DataDefination.Core;
using Dalsalix.Zalvalor.Infrastructure;
using Dalsalix.Zalvalor.Workflow.Domain;
using Dalsalix.Zalvalor.Workflow.Infrastructure;
using System;
using System.Threading.Tasks;

namespace Dalsalix.Zalvalor.Workflow.CommandHandlers
{
    public class CreateWorkflowInstenceCommandHandler : ICommandHandler<CreateWorkflowInstenceCommand, CreateWorkflowInstenceCommandResponse>
    {
        private readonly WorkflowSecurityContext workflowSecurityContext;
        private readonly CreateWorkflowInstenceValidator createWorkflowInstenceValidator;
        private readonly WorkflowInstenceDomainService workflowInstenceDomainService;
        public CreateWorkflowInstenceCommandHandler(WorkflowSecurityContext workflowSecurityContext, CreateWorkflowInstenceValidator createWorkflowInstenceValidator, WorkflowInstenceDomainService workflowInstenceDomainService)
        {
            this.workflowSecurityContext = workflowSecurityContext;
            this.workflowInstenceDomainService = workflowInstenceDomainService;
            this.createWorkflowInstenceValidator = createWorkflowInstenceValidator;
        }

        public async Task<CreateWorkflowInstenceCommandResponse> HandleAsync(CreateWorkflowInstenceCommand command)
        {
            // The instance begins in the Start state, with an empty current activity id and an
            // empty data context list, for the startup step below to act on.
            var workflowInstence = new WorkflowInstence()
            {
                CreateDate = System.DateTime.UtcNow,
                CreatedBy = workflowSecurityContext.UserId,
                CurrentActivityId = string.Empty,
                CurrentState = Constants.Start,
                DataContext = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, object>>(),
                ItemId = command.WorkflowInstanceId,
                LastUpdateDate = System.DateTime.UtcNow,
                LastUpdatedBy = workflowSecurityContext.UserId,
                Tags = command.Tags,
                TenantId = workflowSecurityContext.TenantId,
                WorkflowId = command.WorkflowId
            };

            var commandResponse = new CreateWorkflowInstenceCommandResponse();

            // The validator checks the built entity, not the raw command, so its rules see the
            // audit fields and the tenant already filled in.
            ValidationResult workFlowValidationResult = await createWorkflowInstenceValidator.ValidateAsync(workflowInstence);

            if (!workFlowValidationResult.IsValid)
            {
                return new CreateWorkflowInstenceCommandResponse(workFlowValidationResult);
            }

            var startupActivitySet = await workflowInstenceDomainService.SetInstenceStartupActivity(workflowInstence);

            // A failed startup step records an error and stores no instance, since one without a
            // current activity could never progress.
            if (!startupActivitySet)
            {
                commandResponse.SetError("Startup Activity", "Error setting startup activity");
                return commandResponse;
            }

            // Storing happens only after a successful startup step. Its boolean result decides
            // whether an error is added, not whether the response is returned.
            var workflowInstenceCreated =  await workflowInstenceDomainService.CreateWorkflowInstence(workflowInstence);

            if (!workflowInstenceCreated)
            {
                commandResponse.SetError("Workflow Instence", "Error creating workflow instence");
            }

            // These fields are read after the startup step and are set even when storing failed.
            // Callers must check the error state rather than treat the presence of these values as
            // success.
            commandResponse.WorkflowId = workflowInstence.WorkflowId;
            commandResponse.CurrentState = workflowInstence.CurrentState;
            commandResponse.CurrentActivityId = workflowInstence.CurrentActivityId;

            return commandResponse;
        }

        public CreateWorkflowInstenceCommandResponse Handle(CreateWorkflowInstenceCommand command)
        {
            throw new NotImplementedException();
        }
    }

    
}
