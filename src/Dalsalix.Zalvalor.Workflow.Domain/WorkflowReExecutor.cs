/*
 * Re-runs an activity that a workflow instance already executed and reconciles the instance's
 * later history with the new outcome. ReExecute first invokes the context's actions in order; if
 * any fails, it returns that result and persists nothing. If the resulting state equals the one
 * logged earlier, only the activity log is rewritten. If it differs, each log from this activity
 * onward is deleted, and the actions of the later activities are revoked using contexts rebuilt by
 * the factory. The instance then moves along the transition matching the new state, and a fresh
 * log is saved.
 */
using FluentValidation.Results;
using Dalsalix.Zalvalor.Workflow.Infrastructure;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Dalsalix.Zalvalor.Workflow.Domain
{
	public class WorkflowReExecutor:IWorkflowReExecutor
	{
		/// <summary>
		/// Used to rebuild an execution context for each later activity whose actions are revoked.
		/// </summary>
		private readonly WorkflowReExecutorFactory workflowReExecutorFactory;
		private readonly IAssemblyRepository assemblyRepository;
		private readonly IWorkflowRepository workflowRepository;
		private readonly WorkflowSecurityContext workflowSecurityContext;
		private readonly WorkflowExecutionContext workflowExecutionContext;
		private readonly WorkflowInstenceDomainService workflowInstenceDomainService;

		public WorkflowReExecutor(WorkflowExecutionContext workflowExecutionContext,
			IWorkflowRepository workflowRepository,
			WorkflowInstenceDomainService workflowInstenceDomainService,
			WorkflowSecurityContext workflowSecurityContext,
			IAssemblyRepository assemblyRepository,
			WorkflowReExecutorFactory workflowReExecutorFactory)
		{
			this.assemblyRepository = assemblyRepository;
			this.workflowSecurityContext = workflowSecurityContext;
			this.workflowRepository = workflowRepository;
			this.workflowExecutionContext = workflowExecutionContext;
			this.workflowInstenceDomainService = workflowInstenceDomainService;
			this.workflowReExecutorFactory = workflowReExecutorFactory;
		}

		public async Task<ValidationResult> ReExecute()
		{
			var executionResult = await ExecuteActions();
			if(executionResult.IsValid)
			{
				// Starts on the re-executed activity with the state its actions produced;
				// TransitToNextActivityState moves it forward in the changed-state branch.
				var workflowInstence = new WorkflowInstence
				{
					ItemId = workflowExecutionContext.WorkflowItemId,
					DataContext = workflowExecutionContext.DataContext,
					CurrentState = workflowExecutionContext.WorkflowState.State,
					LastUpdateDate = DateTime.UtcNow,
					LastUpdatedBy = workflowSecurityContext.UserId,
					CurrentActivityId = workflowExecutionContext.ActivityId
				};

				var executedActivityLog = await this.workflowRepository
					.GetExecutedInstanceActivityLog(workflowExecutionContext.WorkflowItemId,
					workflowExecutionContext.ActivityId);

				// String inequality here is ordinal and case-sensitive, so "Approved" and
				// "approved" count as a changed outcome.
				if (executedActivityLog.ActivityState.Value != workflowExecutionContext.WorkflowState.State.Value)
				{
					var workflowInstanceActivityLogsFromCurrentActivity = this.
						workflowRepository.GetWorkflowInstanceActivityLogsFromActivity(  workflowExecutionContext.WorkflowItemId, 
						workflowExecutionContext.ActivityId);

					foreach (var instanceActivityLog in workflowInstanceActivityLogsFromCurrentActivity)
					{
						// The re-executed activity's own log is removed without revoking its
						// actions, because they were just invoked again above.
						if (!instanceActivityLog.ActivityId.Equals(workflowExecutionContext.ActivityId, StringComparison.InvariantCultureIgnoreCase))
						{
							var instences = this.GetActionInstencesToBeRevoked(instanceActivityLog.ActivityId, instanceActivityLog.WorkflowId);
							// Rebuilds the command from what that activity's log recorded, using
							// empty arrays when it saved no connections or entities.
							var revokeCommand = new ReExecuteWorkflowCommnnd
							{
								ActivityId = instanceActivityLog.ActivityId,
								Connections = instanceActivityLog.Connections == null ? new Connection[0] : instanceActivityLog.Connections.ToArray(),
								Entities = instanceActivityLog.Entities == null ? new Entity[0] : instanceActivityLog.Entities.ToArray(),
								PreExecute = false,
								RequestPayload = instanceActivityLog.RequestPayload,
								WorkflowInstenceId = instanceActivityLog.WorkflowInstanceId
							};

							// The factory reloads that activity's executed log and transitions, so
							// each revoked activity gets its own data context and allowed states.
							// It throws if that activity has no actions.
							var workflowRevocationContext = await this.workflowReExecutorFactory.CreateActivityExecutionContext(revokeCommand);
							foreach (var instance in instences)
							{
								// Revokes in ascending Order, the same sequence the actions run
								// in.
								await instance.Revoke(workflowRevocationContext);
							}
						}

						// The log is removed only after its revokes finish; if a Revoke throws,
						// this log and the ones after it stay.
						await this.workflowRepository.RemoveWorkflowInstanceActivityLog(instanceActivityLog);
					}

					// The method always returns true, so in this branch the instance is always
					// updated.
					var transitedToNextActivityState = TransitToNextActivityState(workflowInstence);
					if (transitedToNextActivityState)
					{
						await this.workflowInstenceDomainService.UpdateWorkflowInstence(workflowInstence);
					}

					// ToActivityId records where the transition led. For example, it is the next
					// activity's id, or the same activity id when no transition matched and the
					// state became End.
					var workflowInstanceActivityLog = new WorkflowInstanceActivityLog
					{
						ActivityId = workflowExecutionContext.ActivityId,
						WorkflowId = workflowExecutionContext.WorkflowId,
						ActivityState = workflowExecutionContext.WorkflowState.State,
						WorkflowInstanceId = workflowExecutionContext.WorkflowItemId,
						CreateDate = DateTime.UtcNow,
						CreatedBy = workflowSecurityContext.UserId,
						LastUpdateDate = DateTime.UtcNow,
						LastUpdatedBy = workflowSecurityContext.UserId,
						ItemId = Guid.NewGuid().ToString(),
						TenantId = workflowSecurityContext.TenantId,
						Connections = workflowExecutionContext.Connections,
						Entities = workflowExecutionContext.Entities,
						RequestPayload = workflowExecutionContext.RequestPayload,
						FromActivityId = workflowExecutionContext.ActivityId,
						ToActivityId = workflowInstence.CurrentActivityId,
						DataContext = workflowExecutionContext.DataContext,
						ActivityType = workflowExecutionContext.CurrentActivityType
					};

					await this.workflowRepository.SaveWorkflowInstanceActivityLog(workflowInstanceActivityLog);
				}
				else
				{
					var workflowInstanceActivityLog = new WorkflowInstanceActivityLog
					{
						ActivityId = workflowExecutionContext.ActivityId,
						WorkflowId = workflowExecutionContext.WorkflowId,
						ActivityState = workflowExecutionContext.WorkflowState.State,
						WorkflowInstanceId = workflowExecutionContext.WorkflowItemId,
						CreateDate = DateTime.UtcNow,
						CreatedBy = workflowSecurityContext.UserId,
						LastUpdateDate = DateTime.UtcNow,
						LastUpdatedBy = workflowSecurityContext.UserId,
						ItemId = Guid.NewGuid().ToString(),
						TenantId = workflowSecurityContext.TenantId,
						Connections = workflowExecutionContext.Connections,
						Entities = workflowExecutionContext.Entities,
						RequestPayload = workflowExecutionContext.RequestPayload,
						FromActivityId = workflowExecutionContext.ActivityId,
						ToActivityId = workflowInstence.CurrentActivityId,
						DataContext = workflowExecutionContext.DataContext,
						ActivityType = workflowExecutionContext.CurrentActivityType
					};

					// The instance record is neither transitioned nor updated in this branch; only
					// the activity log is rewritten.
					await this.workflowRepository.UpdateWorkflowInstanceActivityLog(workflowInstanceActivityLog);
				}
			}

			return executionResult;
		}

		/// <summary>
		/// Resolves the activity's actions, ordered by Order, to instances within the assemblies
		/// registered for the given workflow.
		/// </summary>
		private IEnumerable<IActivityAction> GetActionInstencesToBeRevoked(string activityId, string workflowId)
		{
			var activityActions = this.workflowRepository.GetActivityActionsByActivityId(activityId);
			var actionClassNamesToBeRevoked = activityActions.OrderBy(a => a.Order).Select(aa => aa.ActionClassName);
			var workflowAssemblies = this.workflowRepository.GetWorkflowAssembliesByWorkflowId(workflowId);
			var workflowAssemblyIds = workflowAssemblies.Select(wa => wa.ItemId);
			return this.assemblyRepository.GetActionInstencesByActionClassNames(actionClassNamesToBeRevoked, workflowAssemblyIds);
		}

		private bool TransitToNextActivityState(WorkflowInstence workflowInstence)
		{
			var currentWorkflowTransitions = this.workflowRepository.GetWorkflowActivityTransitions(workflowInstence.CurrentActivityId);
			// Matches the new state case-insensitively against the activity's outgoing
			// transitions; SingleOrDefault throws if more than one matches.
			var nextWorkflowActivityTransition = currentWorkflowTransitions.SingleOrDefault(wt => wt.State.Value.Equals(workflowInstence.CurrentState.Value, StringComparison.InvariantCultureIgnoreCase));
			if (nextWorkflowActivityTransition == null)
			{
				// With no matching transition the workflow ends, and CurrentActivityId stays on
				// the re-executed activity.
				workflowInstence.CurrentState = Constants.End;
			}
			else
			{
				// A matched transition moves the instance to its target activity and resets the
				// state to Start for that activity.
				workflowInstence.CurrentState = Constants.Start;
				workflowInstence.CurrentActivityId = nextWorkflowActivityTransition.ToActivityId;
			}

			return true;
		}

		/// <summary>
		/// Stops at the first action whose result is invalid and returns that result; later actions
		/// don't run. With no actions it returns an empty, valid result.
		/// </summary>
		private async Task<ValidationResult> ExecuteActions()
		{
			foreach (var action in this.workflowExecutionContext.ActivityActions)
			{
				var executionResult = await action.Invoke(this.workflowExecutionContext);
				if (!executionResult.IsValid)
				{
					return executionResult;
				}
			}

			return new ValidationResult();
		}
	}
}
