/*
 * Contract for running a workflow step and reporting the outcome as a FluentValidation result.
 */
using FluentValidation.Results;
using System.Threading.Tasks;

namespace Dalsalix.Zalvalor.Workflow.Domain
{
    public interface IWorkflowExecutor
    {
        Task<ValidationResult> Execute();
    }
}
