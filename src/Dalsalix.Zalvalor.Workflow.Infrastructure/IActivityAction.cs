/*
 * Step run by an activity: Invoke reports problems as validation failures, Revoke returns bool
 * success.
 */
using FluentValidation.Results;
using System.Threading.Tasks;

namespace Dalsalix.Zalvalor.Workflow.Infrastructure
{
    public interface IActivityAction
    {
        Task<ValidationResult> Invoke(WorkflowExecutionContext workflowExecutionContext);
        Task<bool> Revoke(WorkflowExecutionContext workflowExecutionContext);
    }
}
