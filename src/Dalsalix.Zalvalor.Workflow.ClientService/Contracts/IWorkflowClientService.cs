/*
 * Contract for submitting a workflow instance command, returning the raw HTTP response rather than
 * a parsed result.
 */
using System.Net.Http;
using System.Threading.Tasks;
using Dalsalix.Zalvalor.Workflow.CommandHandlers;

namespace Dalsalix.Zalvalor.Workflow.ClientService.Contracts
{
    public interface IWorkflowClientService
    {
        Task<HttpResponseMessage> SubmitWorkflowInstance(SubmitWorkflowInstenceCommand command);
    }
}
