/*
 * Domain service that saves a workflow schema through IWorkflowRepository and returns the
 * repository's success flag unchanged.
 */
using System.Threading.Tasks;

namespace Dalsalix.Zalvalor.Workflow.Domain
{
    public class WorkflowDomainService
    {
        private readonly IWorkflowRepository workflowRepository;

        public WorkflowDomainService(IWorkflowRepository workflowRepository)
        {
            this.workflowRepository = workflowRepository;
        }

        public async Task<bool> CreateWorkflowSchema(Workflow workflow)
        {
            return await workflowRepository.CreateWorkflowAsync(workflow);
        }
    }
}
