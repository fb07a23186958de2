/*
 * Builds a ready-to-run executor for the instance named in an execution command. It loads the
 * instance and fills a new execution context with ids, request data and the instance's data
 * context. It adds a WorkflowState built from the current activity's transition states and the
 * instance's current state, plus the activity's action objects. That context goes to a
 * WorkflowExecutor that shares this factory's repository, domain service and security context.
 * Action objects are resolved by class name from the assemblies registered for the activity's
 * workflow.
 */
using Dalsalix.Zalvalor.Workflow.Infrastructure;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Dalsalix.Zalvalor.Workflow.Domain
{
    public class WorkflowExecutorFactory
    {
        private readonly IAssemblyRepository assemblyRepository;
        private readonly IWorkflowRepository workflowRepository;
        private readonly WorkflowSecurityContext workflowSecurityContext;
        private readonly WorkflowInstenceDomainService workflowInstenceDomainService;

        public WorkflowExecutorFactory(IWorkflowRepository workflowRepository, WorkflowInstenceDomainService workflowInstenceDomainService, WorkflowSecurityContext workflowSecurityContext, IAssemblyRepository assemblyRepository)
        {
            this.assemblyRepository = assemblyRepository;
            this.workflowRepository = workflowRepository;
            this.workflowSecurityContext = workflowSecurityContext;
            this.workflowInstenceDomainService = workflowInstenceDomainService;
        }

        public async Task<IWorkflowExecutor> CreateWorkflowExecutor(ExecuteWorkflowCommnnd executeWorkflowCommnnd)
        {
            // Each call builds a new context, so executors from one factory share services but not
            // execution state.
            var workflowExecutionContext = await this.CreateActivityExecutionContext(executeWorkflowCommnnd);
            return new WorkflowExecutor(workflowExecutionContext, this.workflowRepository, this.workflowInstenceDomainService, this.workflowSecurityContext);
        }

        private async Task<WorkflowExecutionContext> CreateActivityExecutionContext(ExecuteWorkflowCommnnd executeWorkflowCommnnd)
        {
            WorkflowExecutionContext workflowExecutionContext = new WorkflowExecutionContext();
            // The result is used without a null check, so the command's id must refer to a stored
            // instance or the following lines throw.
            WorkflowInstence workflowInstence = await this.workflowRepository.GetWorkflowInstenceByIdAsync(executeWorkflowCommnnd.WorkflowInstenceId);
            
             // ActivityId and WorkflowId come from the stored instance while WorkflowItemId comes
             // from the command. The executor later uses ActivityId both as the log's source
             // activity and as the key for looking up transitions.
             workflowExecutionContext.SetActivityId(workflowInstence.CurrentActivityId);
             workflowExecutionContext.SetWorkflowId(workflowInstence.WorkflowId);
             workflowExecutionContext.SetWorkflowItemId(executeWorkflowCommnnd.WorkflowInstenceId);
             workflowExecutionContext.SetRequestPayload(executeWorkflowCommnnd.RequestPayload);
             workflowExecutionContext.SetEntities(executeWorkflowCommnnd.Entities);
             workflowExecutionContext.SetConnections(executeWorkflowCommnnd.Connections);

            // TransitToNextActivityState later matches against these same transitions, so these
            // states are the outcomes that can move the instance on.
            var currentWorkflowTransitions = this.workflowRepository.GetWorkflowActivityTransitions(workflowInstence.CurrentActivityId);
            var allowedWorkflowStates = currentWorkflowTransitions.Select(cwt => cwt.State);
            WorkflowState workflowState = new WorkflowState(allowedWorkflowStates, workflowInstence.CurrentState);
            
            workflowExecutionContext.SetWorkflowState(workflowState);
            workflowExecutionContext.SetDataContext(workflowInstence.DataContext);

            // The activity is loaded again here because its id is needed for the action lookup and
            // its type is stored in the context for the executor's log.
            var activityToBeExecuted = await this.workflowRepository.GetActivityByIdAsync(workflowInstence.CurrentActivityId);
            var actionInstencesTobeExecuted = this.GetActionInstencesToBeExecuted(activityToBeExecuted);

            workflowExecutionContext.SetActivityActions(actionInstencesTobeExecuted);
            workflowExecutionContext.SetWorkflowSecurityContext(this.workflowSecurityContext);
            workflowExecutionContext.SetCurrentActivityType(activityToBeExecuted.ActivityType);
            
            return workflowExecutionContext;
        }

        private IEnumerable<IActivityAction> GetActionInstencesToBeExecuted(Activity activityToBeExecuted)
        {
            // Class names are sorted by each action's Order value before they are handed to the
            // assembly repository.
            var actionsToBeExecuted = this.workflowRepository.GetActivityActionsByActivityId(activityToBeExecuted.ItemId).OrderBy(a => a.Order).Select(aa => aa.ActionClassName);
            // An activity with no actions makes creation fail here with an exception that names
            // the activity, its id and its workflow, before any executor exists.
            if (!actionsToBeExecuted.Any())
            {
                throw new InvalidOperationException($"Activity Name: {activityToBeExecuted.ActivityName} Id: {activityToBeExecuted.ItemId} of Workflow id: {activityToBeExecuted.WorkflowId} have no action(s) defined");
            }

            // Only assemblies registered for this activity's workflow are searched, so the same
            // class name can resolve differently in different workflows.
            var workflowAssemblies = this.workflowRepository.GetWorkflowAssembliesByWorkflowId(activityToBeExecuted.WorkflowId);
            var workflowAssemblyIds = workflowAssemblies.Select(wa => wa.ItemId);
            return this.assemblyRepository.GetActionInstencesByActionClassNames(actionsToBeExecuted, workflowAssemblyIds);
        }
    }
}
