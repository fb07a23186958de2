/*
 * Thin domain service that forwards single or batched activity transitions to IWorkflowRepository
 * and returns its boolean result as is. Unlike the activity action service, it assigns no order to
 * the batch.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Dalsalix.Zalvalor.Workflow.Domain
{
    public class ActivityTransitionDomainService
    {
        private readonly IWorkflowRepository workflowRepository;

        public ActivityTransitionDomainService(IWorkflowRepository workflowRepository)
        {
            this.workflowRepository = workflowRepository;
        }

        public async Task<bool> CreateActivityTransition(ActivityTransition activityTransition)
        {
            return await workflowRepository.CreateActivityTransitionAsync(activityTransition);
        }

        public async Task<bool> CreateActivityTransitions(IEnumerable<ActivityTransition> activityTransitions)
        {
            return await workflowRepository.CreateActivityTransitionsAsync(activityTransitions);
        }
    }
}
