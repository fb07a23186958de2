/*
 * Plugin types for the workflow tests: a state class with two states, and two actions restricted
 * to it by AllowedStateClassType. DecisionAction sets APPROVED or REJECTED from the request
 * payload, NoStateAction sets nothing, and both accept every revoke.
 */
using System.Linq;
using System.Threading.Tasks;
using Dalsalix.Zalvalor.Workflow.Infrastructure;
using FluentValidation.Results;
using Newtonsoft.Json.Linq;

namespace SamplePlugin
{
    public class ApprovalState : StateBase
    {
        public static readonly StateBase APPROVED = new StateBase("APPROVED");
        public static readonly StateBase REJECTED = new StateBase("REJECTED");
    }

    /// <summary>
    /// Sets the state named by the "Decision" property of the request payload.
    /// </summary>
    [AllowedStateClassType(typeof(ApprovalState))]
    public class DecisionAction : IActivityAction
    {
        public Task<ValidationResult> Invoke(WorkflowExecutionContext workflowExecutionContext)
        {
            // An empty payload, or one without Decision, yields null and is answered as an empty
            // decider property. A payload that is not JSON makes JObject.Parse throw.
            var decision = string.IsNullOrWhiteSpace(workflowExecutionContext.RequestPayload) ? null : (string)JObject.Parse(workflowExecutionContext.RequestPayload)["Decision"];
            if (string.IsNullOrWhiteSpace(decision))
            {
                return ValidationResults.CreateDeciderPropertyEmpty("Decision");
            }

            // Matching uppercases the input, so "approved", "Approved" and "APPROVED" all pick
            // APPROVED. Any other value gets the invalid-value result listing both states.
            var state = new[] { ApprovalState.APPROVED, ApprovalState.REJECTED }.FirstOrDefault(s => s.Value == decision.ToUpper());
            if (state == null)
            {
                return ValidationResults.CreateDeciderPropertyValueInvalid("Decision", ApprovalState.APPROVED, ApprovalState.REJECTED);
            }

            // The state is set only once a valid decision is found, so rejected payloads leave the
            // workflow state unchanged.
            workflowExecutionContext.WorkflowState.SetWorkflowState(state);
            return ValidationResults.CreateEmpty();
        }

        /// <summary>
        /// There is nothing to undo, so revoking always succeeds.
        /// </summary>
        public Task<bool> Revoke(WorkflowExecutionContext workflowExecutionContext) => Task.FromResult(true);
    }

    /// <summary>
    /// Sets no state.
    /// </summary>
    [AllowedStateClassType(typeof(ApprovalState))]
    public class NoStateAction : IActivityAction
    {
        /// <summary>
        /// Succeeds without touching the workflow state.
        /// </summary>
        public Task<ValidationResult> Invoke(WorkflowExecutionContext workflowExecutionContext) => ValidationResults.CreateEmpty();

        public Task<bool> Revoke(WorkflowExecutionContext workflowExecutionContext) => Task.FromResult(true);
    }
}
