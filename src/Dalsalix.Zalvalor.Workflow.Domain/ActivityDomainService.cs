/*
 * Thin domain service over IWorkflowRepository that saves one activity or a sequence of activities
 * and returns the repository's success flag unchanged, adding no validation or ordering of its
 * own.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Dalsalix.Zalvalor.Workflow.Domain
{
    public class ActivityDomainService
    {
        private readonly IWorkflowRepository workflowRepository;

        public ActivityDomainService(IWorkflowRepository workflowRepository)
        {
            this.workflowRepository = workflowRepository;
        }

        public async Task<bool> CreateActivity(Activity activity)
        {
            return await workflowRepository.CreateActivityAsync(activity);
        }

        public async Task<bool> CreateActivities(IEnumerable<Activity> activities)
        {
            return await workflowRepository.CreateActivitiesAsync(activities);
        }
    }
}
