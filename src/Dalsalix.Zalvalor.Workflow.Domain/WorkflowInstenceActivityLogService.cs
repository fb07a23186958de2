/*
 * Domain service over IWorkflowRepository for instance activity logs. It saves a single log entry
 * asynchronously and reads all entries for an instance id synchronously, passing results through
 * untouched.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Dalsalix.Zalvalor.Workflow.Domain
{
    public class WorkflowInstenceActivityLogService
    {
        private readonly IWorkflowRepository workflowRepository;

        public WorkflowInstenceActivityLogService(IWorkflowRepository workflowRepository)
        {
            this.workflowRepository = workflowRepository;
        }

        public async Task<bool> CreateWorkflowInstenceActivityLog(WorkflowInstanceActivityLog workflowInstanceActivityLog)
        {
            return await workflowRepository.SaveWorkflowInstanceActivityLog(workflowInstanceActivityLog);
        }

        /// <summary>
        /// Returns the repository's sequence directly, with no ordering or filtering applied here.
        /// </summary>
        public IEnumerable<WorkflowInstanceActivityLog> GetWorkflowInstanceLogsByInstanceId(string workflowInstanceId)
        {
            return workflowRepository.GetWorkflowInstanceActivityLogsByInstanceId(workflowInstanceId);
        }
    }
}
