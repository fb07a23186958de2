/*
 * Runs one workflow instance. HandleAsync copies the incoming command's payload, instance id,
 * entities and connections into an ExecuteWorkflowCommnnd and validates it. Only after validation
 * passes does it ask the factory for an executor and run it. A validation failure or an execution
 * failure is each returned as a CommandResponse built from that result. The synchronous Handle
 * blocks on the same async path.
 */
using System;
using System.Threading.Tasks;
using Dalsalix.Zalvalor.Infrastructure;
using Dalsalix.Zalvalor.Workflow.Domain;
using Dalsalix.Zalvalor.Workflow.Infrastructure;
using FluentValidation.Results;


namespace Dalsalix.Zalvalor.Workflow.CommandHandlers
{

      
    /// <summary>
    /// Input for the handler; its fields are copied one to one into ExecuteWorkflowCommnnd, apart
    /// from the different spelling of the instance id property.
    /// </summary>
    public class RunWorkflowInstanceCommand
    {
        public string RequestPayload { get; set; }
        public string WorkflowInstanceId { get; set; }
        public Infrastructure.Entity[] Entities { get; set; }
        public Infrastructure.Connection[] Connections { get; set; }


    }

    public class RunWorkflowInstanceCommandHandler : ICommandHandler<RunWorkflowInstanceCommand, CommandResponse>
    {
        private readonly WorkflowExecutorFactory workflowExecutorFactory;
        private readonly ExecuteWorkflowCommnndValidator executeWorkflowCommnndValidator;

        public RunWorkflowInstanceCommandHandler(WorkflowExecutorFactory workflowExecutorFactory,
            ExecuteWorkflowCommnndValidator executeWorkflowCommnndValidator)
        {
            this.workflowExecutorFactory = workflowExecutorFactory;
            this.executeWorkflowCommnndValidator = executeWorkflowCommnndValidator;
        }

        public async Task<CommandResponse> HandleAsync(RunWorkflowInstanceCommand command)
        {
            // Default response, returned only when both validation and execution report valid
            // results.
            var commandResponse = new CommandResponse();

            var executeWorkflowCommand = new ExecuteWorkflowCommnnd
            {
                RequestPayload = command.RequestPayload,
                WorkflowInstenceId = command.WorkflowInstanceId,
                Connections = command.Connections,
                Entities = command.Entities
            };

            // Validation comes before the factory call, so an invalid command never builds or runs
            // an executor.
            var validationResult = await executeWorkflowCommnndValidator.ValidateAsync(executeWorkflowCommand);
            if (!validationResult.IsValid)
            {
                return new CommandResponse(validationResult);
            }

            // The executor is built from the same mapped command that passed validation.
            var workflowExecutor = await workflowExecutorFactory.CreateWorkflowExecutor(executeWorkflowCommand);

            var executionResult = await workflowExecutor.Execute();
            // An execution failure is wrapped in a CommandResponse the same way a validation
            // failure is.
            if (!executionResult.IsValid)
            {
                return new CommandResponse(executionResult);
            }

            return commandResponse;

        }

        public CommandResponse Handle(RunWorkflowInstanceCommand command)
        {
            // Blocks the calling thread until HandleAsync completes; GetResult rethrows the task's
            // exception itself rather than wrapping it in an AggregateException.
            return HandleAsync(command).GetAwaiter().GetResult();
        }
    }
}
