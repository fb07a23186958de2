/*
 * Holds a workflow's current state and the set it may change to. The constructor accepts any
 * initial state unchecked; only SetWorkflowState enforces the set, matching by Value with an
 * exact, case-sensitive compare.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Dalsalix.Zalvalor.Workflow.Infrastructure
{
    public class WorkflowState
    {
        private StateBase currentWorkflowState;
        private readonly IEnumerable<StateBase> allowedWorkflowStates;

        public StateBase State => this.currentWorkflowState;

        public WorkflowState(IEnumerable<StateBase> allowedWorkflowStates, StateBase currentWorkflowState)
        {
            this.currentWorkflowState = currentWorkflowState;
            this.allowedWorkflowStates = allowedWorkflowStates;
        }

        public void SetWorkflowState(StateBase state)
        {
            // A StateBase built with the parameterless constructor has a null Value and is
            // rejected here.
            if (string.IsNullOrWhiteSpace(state.Value))
            {
                throw new ArgumentNullException("State cannot be null or empty");
            }

            if (!this.allowedWorkflowStates.Any(allowedState => allowedState.Value.Equals(state.Value)))
            {
                throw new NotSupportedException($"State {state.Value} not supported for current workflow");
            }

            this.currentWorkflowState = state;
        }
    }
}
