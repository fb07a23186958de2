/*
 * Domain service that hands activity actions to IWorkflowRepository, either one at a time or as a
 * batch whose Order values it numbers first.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Dalsalix.Zalvalor.Workflow.Domain
{
    public class ActivityActionDomainService
    {
        private readonly IWorkflowRepository workflowRepository;

        public ActivityActionDomainService(IWorkflowRepository workflowRepository)
        {
            this.workflowRepository = workflowRepository;
        }

        public async Task<bool> CreateActivityAction(ActivityAction activityAction)
        {
            return await workflowRepository.CreateActivityActionAsync(activityAction);
        }

        /// <summary>
        /// Overwrites any incoming Order with the position in enumeration, so three actions become
        /// 0, 1 and 2. ToList runs the input once, so the numbered objects are the very ones saved
        /// even when the input is a lazy query.
        /// </summary>
        public async Task<bool> CreateActivityActions(IEnumerable<ActivityAction> activityActions)
        {
            var currentOrder = 0;
            var activityActionList = activityActions.ToList();
            foreach (var activityAction in activityActionList)
                activityAction.Order = currentOrder++;

            return await workflowRepository.CreateActivityActionsAsync(activityActionList);
        }
    }
}
