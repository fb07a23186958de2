/*
 * Exposes the workflow command handlers over HTTP. Each POST action takes or builds a command and
 * passes it to Handle. Handle resolves the matching ICommandHandler from the SimpleInjector
 * container, awaits it and turns the response's Errors into the status code. AddWorkflowAssembly
 * is the only action that assembles its command by hand, from form fields and the uploaded file.
 * SubmitWorkflowInstance is the only action that also catches a thrown ValidationException. The
 * container is the only state the controller holds, so handlers registered as scoped need an
 * active scope while a request runs.
 */
using System.Linq;
using System.Threading.Tasks;
using Dalsalix.Zalvalor.Infrastructure;
using Dalsalix.Zalvalor.Workflow.CommandHandlers;
using FluentValidation;
using FluentValidation.Results;
using Microsoft.AspNetCore.Mvc;
using SimpleInjector;

namespace Dalsalix.Zalvalor.Workflow.WebService
{
    /// <summary>
    /// One POST route a command: the answer is the handler's response, 200 without errors and 400
    /// with them.
    /// </summary>
    [Route("WorkflowCommand")]
    public class WorkflowCommandController : ControllerBase
    {
        /// <summary>
        /// Handle asks this for a handler on every call, so the controller itself holds no handler
        /// and one instance serves every command type.
        /// </summary>
        private readonly Container container;

        public WorkflowCommandController(Container container)
        {
            this.container = container;
        }

        [HttpPost(nameof(CreateWorkflowSchema))]
        public Task<IActionResult> CreateWorkflowSchema([FromBody] CreateWorkflowSchemaCommand command) => Handle<CreateWorkflowSchemaCommand, CommandResponse>(command);

        /// <summary>
        /// A multipart form: WorkflowId, WorkflowAssemblyId, EntryAssemblyName, PackageName and
        /// the package's zip file.
        /// </summary>
        [HttpPost(nameof(AddWorkflowAssembly))]
        public Task<IActionResult> AddWorkflowAssembly([FromForm] string workflowId, [FromForm] string workflowAssemblyId, [FromForm] string entryAssemblyName, [FromForm] string packageName)
        {
            var command = new AddWorkflowAssemblyCommand
            {
                WorkflowId = workflowId,
                WorkflowAssemblyId = workflowAssemblyId,
                EntryAssemblyName = entryAssemblyName,
                PackageName = packageName,
                AssemblyZipStream = Request.Form.Files.FirstOrDefault()?.OpenReadStream()
            };
            return Handle<AddWorkflowAssemblyCommand, CommandResponse>(command);
        }

        [HttpPost(nameof(AddActivities))]
        public Task<IActionResult> AddActivities([FromBody] AddActivitiesCommand command) => Handle<AddActivitiesCommand, CommandResponse>(command);

        [HttpPost(nameof(AddActivityActions))]
        public Task<IActionResult> AddActivityActions([FromBody] AddActivityActionsCommand command) => Handle<AddActivityActionsCommand, CommandResponse>(command);

        [HttpPost(nameof(AddActivityTransitions))]
        public Task<IActionResult> AddActivityTransitions([FromBody] AddActivityTransitionsCommand command) => Handle<AddActivityTransitionsCommand, CommandResponse>(command);

        /// <summary>
        /// Its response type holds more than Errors. The tests read the new instance's current
        /// activity and state from this body.
        /// </summary>
        [HttpPost(nameof(CreateWorkflowInstance))]
        public Task<IActionResult> CreateWorkflowInstance([FromBody] CreateWorkflowInstenceCommand command) => Handle<CreateWorkflowInstenceCommand, CreateWorkflowInstenceCommandResponse>(command);

        [HttpPost(nameof(RunWorkflowInstance))]
        public Task<IActionResult> RunWorkflowInstance([FromBody] RunWorkflowInstanceCommand command) => Handle<RunWorkflowInstanceCommand, CommandResponse>(command);

        [HttpPost(nameof(ReRunWorkflowInstance))]
        public Task<IActionResult> ReRunWorkflowInstance([FromBody] ReRunWorkflowInstanceCommand command) => Handle<ReRunWorkflowInstanceCommand, CommandResponse>(command);

        /// <summary>
        /// Its handler throws a ValidationException on invalid input: a 400 with its errors.
        /// </summary>
        [HttpPost(nameof(SubmitWorkflowInstance))]
        public async Task<IActionResult> SubmitWorkflowInstance([FromBody] SubmitWorkflowInstenceCommand command)
        {
            // Errors the handler returns in its response still become a 400 through Handle. The
            // catch only covers validation that throws instead.
            try
            {
                return await Handle<SubmitWorkflowInstenceCommand, SubmitWorkflowInstenceCommandResponse>(command);
            }
            catch (ValidationException exception)
            {
                // The failures are wrapped in a CommandResponse, so this 400 body has the same
                // shape as the one for a handler's own errors.
                return BadRequest(new CommandResponse(new ValidationResult(exception.Errors)));
            }
        }

        [HttpPost(nameof(AddInstanceSecurity))]
        public Task<IActionResult> AddInstanceSecurity([FromBody] AddInstanceSecurityCommand command) => Handle<AddInstanceSecurityCommand, CommandResponse>(command);

        [HttpPost(nameof(RemoveInstanceSecurity))]
        public Task<IActionResult> RemoveInstanceSecurity([FromBody] RemoveInstanceSecurityCommand command) => Handle<RemoveInstanceSecurityCommand, CommandResponse>(command);

        private async Task<IActionResult> Handle<TCommand, TResponse>(TCommand command) where TResponse : CommandResponse
        {
            var response = await container.GetInstance<ICommandHandler<TCommand, TResponse>>().HandleAsync(command);
            // The whole response is the body either way. With zero error keys the answer is 200.
            // One key with one message is enough for a 400. Exceptions other than the one caught
            // in SubmitWorkflowInstance are not handled here.
            return response.Errors.Count == 0 ? Ok(response) : BadRequest(response);
        }
    }
}
