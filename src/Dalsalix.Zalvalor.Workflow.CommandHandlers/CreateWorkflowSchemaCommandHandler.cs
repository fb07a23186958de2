/*
 * Creates a workflow schema. HandleAsync builds the domain Workflow from the command and the
 * caller's user and tenant, validates that entity, and stores it through the workflow domain
 * service. A validation failure returns a response wrapping the result. A false service result
 * adds a "Workflow" error to the response instead.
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
    public class CreateWorkflowSchemaCommandHandler : ICommandHandler<CreateWorkflowSchemaCommand, CommandResponse>
    {
        private readonly WorkflowDomainService workflowDomainService;
        private readonly WorkflowSecurityContext workflowSecurityContext;
        private readonly CreateWorkflowSchemaValidator createWorkflowSchemaValidator;
        public CreateWorkflowSchemaCommandHandler(WorkflowDomainService workflowDomainService, WorkflowSecurityContext workflowSecurityContext, CreateWorkflowSchemaValidator createWorkflowSchemaValidator)
        {
            this.workflowDomainService = workflowDomainService;
            this.workflowSecurityContext = workflowSecurityContext;
            this.createWorkflowSchemaValidator = createWorkflowSchemaValidator;
        }
        public async Task<CommandResponse> HandleAsync(CreateWorkflowSchemaCommand command)
        {
            // The name is normalised before validation. Null becomes an empty string, and
            // everything else is lower-cased with the current culture, so "Order Approval" is
            // validated and stored as "order approval".
            var workFlow = new Domain.Workflow(){
                CreateDate = System.DateTime.UtcNow,
                CreatedBy = workflowSecurityContext.UserId,
                ItemId = command.WorkflowId,
                TenantId = workflowSecurityContext.TenantId,
                LastUpdateDate = System.DateTime.UtcNow,
                LastUpdatedBy = workflowSecurityContext.UserId,
                Tags= command.Tags,
                WorkFlowName = (command.WorkFlowName ?? string.Empty).ToLower()
            };

            var response = new CommandResponse();
            // Validation runs on the built entity, so its rules see the normalised name and the
            // tenant taken from the security context.
            ValidationResult workFlowValidationResult = await createWorkflowSchemaValidator.ValidateAsync(workFlow);
           
            if (!workFlowValidationResult.IsValid)
            {
                return new CommandResponse(workFlowValidationResult);
            }

            // This is reached only with a valid entity. A false return leaves the response empty
            // apart from the error.
            var workflowCreated =  await workflowDomainService.CreateWorkflowSchema(workFlow);

            if (!workflowCreated)
            {
                response.SetError("Workflow", "Error creating workflow");
            }

            return response;
        }

        public CommandResponse Handle(CreateWorkflowSchemaCommand command)
        {
            throw new NotImplementedException();
        }
    }

    
}
