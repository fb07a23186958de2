/*
 * Builds the execution context for re-running one activity of a workflow instance. It wraps that
 * context in a WorkflowReExecutor that is handed this factory, so the executor can build contexts
 * for revoking later activities. The context combines the command's activity id, payload, entities
 * and connections with the workflow id and data context from the activity's executed log. It adds
 * a state limited to the activity's transition states, starting at Start, and the activity's
 * action instances ordered by Order.
 */
using Dalsalix.Zalvalor.Workflow.Infrastructure;
using System;
using System.Threading.Tasks;
using System.Linq;

namespace Dalsalix.Zalvalor.Workflow.Domain
{
	public class WorkflowReExecutorFactory
	{
		private readonly IAssemblyRepository assemblyRepository;
		private readonly IWorkflowRepository workflowRepository;
		private readonly WorkflowSecurityContext workflowSecurityContext;
		private readonly WorkflowInstenceDomainService workflowInstenceDomainService;
		public WorkflowReExecutorFactory(IWorkflowRepository workflowRepository,
			WorkflowInstenceDomainService workflowInstenceDomainService,
			WorkflowSecurityContext workflowSecurityContext,
			IAssemblyRepository assemblyRepository)
		{
			this.assemblyRepository = assemblyRepository;
			this.workflowRepository = workflowRepository;
			this.workflowSecurityContext = workflowSecurityContext;
			this.workflowInstenceDomainService = workflowInstenceDomainService;
		}
		
		/// <summary>
		/// Passes itself to the executor, which reuses CreateActivityExecutionContext for each
		/// activity it revokes.
		/// </summary>
		public async Task<IWorkflowReExecutor> CreateWorkflowExecutor(ReExecuteWorkflowCommnnd executeWorkflowCommnnd)
		{
			var workflowExecutionContext = await this
				.CreateActivityExecutionContext(executeWorkflowCommnnd);

			return new WorkflowReExecutor(workflowExecutionContext, 
				this.workflowRepository, 
				this.workflowInstenceDomainService, 
				this.workflowSecurityContext, 
				this.assemblyRepository,
				this);
		}

		public async Task<WorkflowExecutionContext> CreateActivityExecutionContext(ReExecuteWorkflowCommnnd executeWorkflowCommnnd)
		{
			var workflowExecutionContext = new WorkflowExecutionContext();
			// The log is used without a null check, so the command must name an activity the
			// instance already executed.
			var workflowInstanceActivityLog = await this.workflowRepository
				.GetExecutedInstanceActivityLog(executeWorkflowCommnnd.WorkflowInstenceId, 
				executeWorkflowCommnnd.ActivityId);

			workflowExecutionContext.SetActivityId(executeWorkflowCommnnd.ActivityId);
			// The workflow id comes from the log; the command carries only the instance and
			// activity ids.
			workflowExecutionContext.SetWorkflowId(workflowInstanceActivityLog.WorkflowId);
			workflowExecutionContext.SetWorkflowItemId(executeWorkflowCommnnd.WorkflowInstenceId);
			workflowExecutionContext.SetRequestPayload(executeWorkflowCommnnd.RequestPayload);
			workflowExecutionContext.SetEntities(executeWorkflowCommnnd.Entities);
			workflowExecutionContext.SetConnections(executeWorkflowCommnnd.Connections);
			var currentWorkflowTransitions = this.workflowRepository.GetWorkflowActivityTransitions(executeWorkflowCommnnd.ActivityId);

			// Each outgoing transition's State becomes an allowed outcome, so an activity with no
			// transitions yields an empty set.
			var allowedWorkflowStates = currentWorkflowTransitions.Select(cwt => cwt.State);
			var workflowState = new WorkflowState(allowedWorkflowStates, Constants.Start);
			workflowExecutionContext.SetWorkflowState(workflowState);
			// Actions start from the data context saved with the earlier execution of this
			// activity.
			workflowExecutionContext.SetDataContext(workflowInstanceActivityLog.DataContext);

			var activityToBeExecuted = await workflowRepository.GetActivityByIdAsync(executeWorkflowCommnnd.ActivityId);
			var actionInstencesTobeExecuted = GetActionInstencesToBeExecuted(activityToBeExecuted);
			workflowExecutionContext.SetActivityActions(actionInstencesTobeExecuted);
			workflowExecutionContext.SetWorkflowSecurityContext(this.workflowSecurityContext);
			workflowExecutionContext.SetCurrentActivityType(activityToBeExecuted.ActivityType);
			return workflowExecutionContext;
		}

		private System.Collections.Generic.IEnumerable<IActivityAction> GetActionInstencesToBeExecuted(Activity activityToBeExecuted)
		{
			var activityActions = this.workflowRepository.GetActivityActionsByActivityId(activityToBeExecuted.ItemId);

			var actionClassNamesToBeExecuted = activityActions.OrderBy(a => a.Order).Select(aa => aa.ActionClassName);

			// Fails fast when the activity has no actions, naming the activity and workflow in the
			// message. The same applies when the re-executor builds a revoke context for a later
			// activity.
			if (!actionClassNamesToBeExecuted.Any())
			{
				throw new InvalidOperationException($"Activity Name: {activityToBeExecuted.ActivityName} Id: {activityToBeExecuted.ItemId} of Workflow id: {activityToBeExecuted.WorkflowId} have no action(s) defined");
			}

			// Class lookups are limited to the assemblies registered for this activity's workflow.
			var workflowAssemblies = this.workflowRepository.GetWorkflowAssembliesByWorkflowId(activityToBeExecuted.WorkflowId);
			var workflowAssemblyIds = workflowAssemblies.Select(wa => wa.ItemId);
			return this.assemblyRepository.GetActionInstencesByActionClassNames(actionClassNamesToBeExecuted, workflowAssemblyIds);
		}
	}
}
